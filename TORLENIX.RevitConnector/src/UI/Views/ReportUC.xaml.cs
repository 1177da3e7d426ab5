/*
 * Builds the report control from its markup, two radio buttons above two stacked list boxes, with
 * no logic of its own.
 */
using System.Windows.Controls;

namespace TORLENIX.RevitConnector.UI.Views
{
    /// <summary>
    /// Interaction logic for ReportUC.xaml
    /// </summary>
    public partial class ReportUC : UserControl
    {
        public ReportUC()
        {
            InitializeComponent();		
		}	
	}
}
