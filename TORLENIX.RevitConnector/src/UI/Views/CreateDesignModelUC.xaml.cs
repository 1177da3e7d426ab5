/*
 * Code-behind for a WPF user control that builds its XAML-defined content and fills its name label
 * with localized text.
 */
using System.Windows.Controls;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.UI.Views
{
    /// <summary>
    /// Interaction logic for CreateDesignModelUC.xaml
    /// </summary>
    public partial class CreateDesignModelUC : UserControl
    {
        public CreateDesignModelUC()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because NameLabel is only assigned once the
            // XAML has loaded.
            NameLabel.Text = Localizations.SpaceDialog_Name;
        }
    }
}
