/*
 * Code-behind that loads the window markup, then sets the title and two discipline check box
 * labels from localized resource strings.
 */
using System.Windows.Controls;
using BrivoLin.Lang;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.UI.Views {
    //------------------------------------------------------------------------
    /// <summary>
    /// Class ExportMEPWindow
    /// </summary>
    //------------------------------------------------------------------------
    public partial class ExportMEPWindow : BrivoLin.Views.Utils.WindowBase {
        /// <summary>
        /// Constructor of class
        /// </summary>
        public ExportMEPWindow() {
            // Runs before the assignments below, because the named controls exist only once the
            // markup is loaded.
            InitializeComponent();
            Title = Localizations.Ribbon_ButtonExportMEP;
            VentCheckBox.Content = Localizations.Discipline_Vent;
            PipeCheckBox.Content = Localizations.Discipline_Pipe;
        }
    }
}
