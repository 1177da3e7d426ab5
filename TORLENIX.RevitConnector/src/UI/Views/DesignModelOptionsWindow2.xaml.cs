/*
 * Second options window with the same setup: after loading its markup, its three revision
 * selectors get localized discipline labels.
 */
using Autodesk.Revit.UI;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.UI.Views {
    public partial class DesignModelOptionsWindow2 : BrivoLin.Views.Utils.WindowBase {
        public DesignModelOptionsWindow2() {
            InitializeComponent();
            Revision1Selector.Content = Localizations.Discipline_Vent;
            Revision2Selector.Content = Localizations.Discipline_Pipe;
            Revision3Selector.Content = Localizations.Discipline_Elec;
        }
    }
}
