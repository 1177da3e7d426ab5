/*
 * Forwards list actions in the import-spaces window to whatever object is its DataContext,
 * resolved at run time through dynamic. A double-click on an item in either mapping list calls
 * ZoomMapping. A click on a column header in any of the four sortable lists calls SortColumn with
 * that header's column.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.UI.Views
{
    using DataContexts;
    using BrivoLin.Views.Utils;
    using Enums;

    public partial class ImportSpacesWindow :WindowBase
    {
        public ImportSpacesWindow()
        {
            InitializeComponent();
            Title = Localizations.Ribbon_ButtonImportSpaces;
        }

        /// <summary>
        /// The call is bound at run time, so a null DataContext, or one without a matching
        /// ZoomMapping method, throws when the item is double-clicked.
        /// </summary>
        protected void ZoomMapping(object sender, MouseButtonEventArgs e)
        {
            dynamic dataContext = this.DataContext;
            dataContext.ZoomMapping(sender, e);
        }

        protected void ListViewControl_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked!=null)
            {
                dynamic dataConext= this.DataContext;
                GridViewColumn gridViewColumn =((GridViewColumnHeader) e.OriginalSource).Column;
                // The filler header to the right of the last column has no Column, so clicks on it
                // are skipped.
                if (dataConext != null && gridViewColumn != null)
                {
                    dataConext.SortColumn(sender, gridViewColumn);
                }
            }
        }
    }
}
