using Autodesk.Revit.UI;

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
            // The Click handler named in the XAML must exist in this class or in WindowBase, or
            // the window fails to build.
            InitializeComponent();
        }
    }
}
