using System.Windows.Controls;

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
        }
    }
}
