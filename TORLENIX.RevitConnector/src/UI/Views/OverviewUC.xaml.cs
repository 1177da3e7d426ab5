/*
 * Overview user control whose constructor only loads its XAML. The layout is an empty Grid, and
 * the class has no state or handlers.
 */
using TORLENIX.RevitConnector.DataContexts;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace TORLENIX.RevitConnector.UI.Views
{
    /// <summary>
    /// Interaction logic for OverviewUC.xaml
    /// </summary>
    public partial class OverviewUC : UserControl
    {
     

        public OverviewUC()
        {           
            InitializeComponent();          
        }
       
    }
}
