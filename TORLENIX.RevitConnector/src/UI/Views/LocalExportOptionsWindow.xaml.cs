/*
 * Export-options dialog that lists the structure types to export, except Doors and Windows, plus
 * view-only and room checkboxes. The constructor restores the last confirmed choices from static
 * properties. OK parses the selection and copies it into the public result properties. It then
 * writes the choices back to the statics and sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Properties;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.UI.Views
{
    /// <summary>
    /// Interaction logic for LocalExportOptionsWindow.xaml
    /// </summary>
    public partial class LocalExportOptionsWindow : Window
    {
        /// <summary>
        /// The statics keep the last choices for as long as the process runs. Defaults are All, not
        /// view-only, rooms on and phases "All".
        /// </summary>
        private static StructureType SavedExportedTypes { get; set; } = StructureType.All;
        private static bool SavedExportOnlyObjectsInView { get; set; }
        private static bool SavedExportRooms { get; set; } = true;
        private static string SavedExportedPhases { get; set; } = "All";

        /// <summary>
        /// Callers read these after ShowDialog returns true.
        /// </summary>
        public StructureType ExportedTypes { get; set; }
        public bool ExportOnlyObjectsInView { get; set; }
        public bool ExportRooms { get; set; } = true;
        public string ExportedPhases { get; set; }

        public LocalExportOptionsWindow(List<string> projectPhases)
        {
            InitializeComponent();
            Title = Localizations.Ribbon_ButtonExportStructures;

            Enum.GetNames(typeof(StructureType))
                .Where(x => x != StructureType.Doors.ToString() && x != StructureType.Windows.ToString())
                .ToList()
                .ForEach(x => StructuresListBox.Items.Add(x));

            // Items are the enum names as strings, so the saved value is selected by its name.
            StructuresListBox.SelectedItem = SavedExportedTypes.ToString();
            OnlyInViewCheckBox.IsChecked = SavedExportOnlyObjectsInView;
            ExportRoomsCheckBox.IsChecked = SavedExportRooms;
            // Nothing in the dialog changes ExportedPhases, so the saved value is passed through
            // unchanged.
            ExportedPhases = SavedExportedPhases;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            new System.Windows.Interop.WindowInteropHelper(this).Owner = RevitUtils.GetRevitMainWindowHandle();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            string selectedStructure = StructuresListBox.SelectedItem?.ToString();
            // TryParse also accepts numeric strings, and IsDefined rejects values that are not
            // enum members. With no selection, OK does nothing and the window stays open.
            if (selectedStructure != null && Enum.TryParse(selectedStructure, out StructureType structureType) &&
                Enum.IsDefined(typeof(StructureType), structureType))
            {
                ExportedTypes = structureType;
                ExportOnlyObjectsInView = OnlyInViewCheckBox.IsChecked == true;
                ExportRooms = ExportRoomsCheckBox.IsChecked == true;
                // The statics are updated only here, so Cancel keeps the previous choices for the
                // next time the dialog opens.
                SavedExportedTypes = ExportedTypes;
                SavedExportOnlyObjectsInView = ExportOnlyObjectsInView;
                SavedExportRooms = ExportRooms;
                SavedExportedPhases = ExportedPhases;
                DialogResult = true;
                Close();
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // DialogResult is left unset, so ShowDialog returns false.
            Close();
        }
    }
}
