/*
 * Language settings dialog centered on the Revit main window that preselects the combo box item
 * whose Tag matches the given language and, on OK, exposes the chosen Tag as SelectedLanguage with
 * a true dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.UI.Views {
    public partial class SettingsWindow : System.Windows.Window {
        /// <summary>
        /// Assigned only when OK is pressed while an item is selected.
        /// </summary>
        public string SelectedLanguage { get; set; }

        public SettingsWindow(string currentLanguage = null) {
            InitializeComponent();
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // Owner is set through the window handle so CenterOwner can center the dialog over
            // Revit.
            new System.Windows.Interop.WindowInteropHelper(this).Owner = RevitUtils.GetRevitMainWindowHandle();

            if (!string.IsNullOrEmpty(currentLanguage)) {
                foreach (System.Windows.Controls.ComboBoxItem item in LanguageComboBox.Items) {
                    if (item.Tag?.ToString() == currentLanguage) {
                        item.IsSelected = true;
                        break;
                    }
                }
            }
        }

        private void OnOkClick(object sender, System.Windows.RoutedEventArgs e) {
            var selectedItem = LanguageComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (selectedItem != null) {
                SelectedLanguage = selectedItem.Tag?.ToString();
            }
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e) {
            // DialogResult stays unset here, so ShowDialog returns false and SelectedLanguage
            // keeps its value.
            Close();
        }
    }
}
