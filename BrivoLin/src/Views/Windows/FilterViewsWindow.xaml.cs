/*
 * Code-behind for the filter-views dialog window; it only builds the window's XAML-defined content
 * on top of Utils.WindowBase.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoLin.Views.Windows
{
    /// <summary>
    /// Interaction logic for FilterViewsWindow.xaml
    /// </summary>
    public partial class FilterViewsWindow : Utils.WindowBase
    {
        public FilterViewsWindow()
        {
            InitializeComponent();
        }
    }
}
