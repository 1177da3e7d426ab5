using Autodesk.Revit.UI;

namespace TORLENIX.RevitConnector.UI.Views {
    public partial class DesignModelOptionsWindow2 : BrivoLin.Views.Utils.WindowBase {
        public DesignModelOptionsWindow2() {
            // The XAML Click handler must exist in this class or a base class.
            InitializeComponent();
        }
    }
}
