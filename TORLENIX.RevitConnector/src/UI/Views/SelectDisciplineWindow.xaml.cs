/*
 * Lets the user pick a discipline from a combo box in a window owned by Revit's main window, and
 * hands the choice back as an integer taken from the selected item's Tag.
 */
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TORLENIX.RevitConnector.UI.Views
{
    /// <summary>
    /// Interaction logic for SelectDisciplineWindow.xaml
    /// </summary>
    public partial class SelectDisciplineWindow : Window
    {
        public int SelectedDiscipline { get; set; }

        public SelectDisciplineWindow()
        {
            InitializeComponent();
            VentItem.Content = Localizations.Discipline_Vent;
            PipeItem.Content = Localizations.Discipline_Pipe;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // The interop helper accepts a native window handle as owner, which the Window.Owner
            // property cannot take.
            helper.Owner = RevitUtils.GetRevitMainWindowHandle();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            var selectedItem = DisciplineComboBox.SelectedItem as ComboBoxItem;
            // With nothing selected, SelectedDiscipline keeps its earlier value, yet the dialog
            // still returns true.
            if (selectedItem != null)
            {
                // A string Tag is parsed, a null Tag gives 0, and non-numeric text throws a
                // FormatException.
                this.SelectedDiscipline = Convert.ToInt32(selectedItem.Tag);
            }
            DialogResult = true;
            Close();
        }
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false.
            this.Close();
        }
    }
}
