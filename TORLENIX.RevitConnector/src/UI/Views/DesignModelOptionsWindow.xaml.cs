/*
 * Code-behind that loads the window markup, then labels three revision selectors with the
 * localized Discipline_Vent, Discipline_Pipe and Discipline_Elec strings.
 */
using Autodesk.Revit.UI;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.UI.Views
{
    //------------------------------------------------------------------------
    /// <summary>
    /// Class DesignModelOptionsWindow
    /// </summary>
    //------------------------------------------------------------------------
    public partial class DesignModelOptionsWindow : BrivoLin.Views.Utils.WindowBase {
        /// <summary>
        /// Constructor of class
        /// </summary>
        public DesignModelOptionsWindow() {
            // Must run first, because the selector controls are created by the markup and are null
            // before it.
            InitializeComponent();
            Revision1Selector.Content = Localizations.Discipline_Vent;
            Revision2Selector.Content = Localizations.Discipline_Pipe;
            Revision3Selector.Content = Localizations.Discipline_Elec;
        }
    }
}
