/*
 * Modal options dialog for a cloud export, owned by Revit's main window: the room-fix checkbox
 * starts from a console setting, Export copies its state into Result and closes with a true dialog
 * result, and Cancel closes without one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Models.Other.RoomHeight;
using TORLENIX.RevitConnector.Utils;
using BrivoLin.Views.SharedControls.WPF;
using BrivoLin.Views.Utils;
using BrivoLin.Utils.Operations;
using static TORLENIX.RevitConnector.Constants.UserConstants;
using Element = Autodesk.Revit.DB.Element;

namespace TORLENIX.RevitConnector.UI.Views;

public partial class ExportToCloudOptionsWindow : Window
{
    public ExportToMC3Options Result { get; set; } = new ExportToMC3Options();

    /// <summary>
    /// Read from settings on each access, not cached.
    /// </summary>
    private static bool FixRoomProblems => SettingsOperations.GetBooleanConsoleSetting(
        SettingNames.FixRoomProblems);

    public ExportToCloudOptionsWindow()
    {
        InitializeComponent();
        // The owner is set through the Win32 handle because Revit's main window is not a WPF
        // Window.
        new WindowInteropHelper(this).Owner = RevitUtils.GetRevitMainWindowHandle();
        FixRoomsCheckBox.IsChecked = FixRoomProblems;
    }

    private void ExportButton_OnClick(object sender, RoutedEventArgs e)
    {
        Result = new ExportToMC3Options
        {
            FixRoomProblems = FixRoomsCheckBox.IsChecked == true
        };
        
        DialogResult = true;
        Close();
    }
    
    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        // DialogResult stays unset, so ShowDialog returns false and Result keeps its default
        // options.
        Close();
    }
}
