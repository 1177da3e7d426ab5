/*
 * Wraps the supplied series rows in a collection view that the dialog can bind to. It then reads
 * the user's picks back from that view as a dictionary from each row's header to an ElementId.
 */
using Autodesk.Revit.DB;
using BrivoLin.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
    public class ImportCableTraysWindowVM : WindowVM
    {
        public ImportCableTraysWindowVM(List<HeaderAndComboVM> cableTraySeriesMaps)
        {
            this.CableTraySeriesMaps = new ListCollectionView(cableTraySeriesMaps);
        }

        public ListCollectionView CableTraySeriesMaps
        {
            get => this.PropertyValue(() => this.CableTraySeriesMaps);
            set => this.SetPropertyValue(() => this.CableTraySeriesMaps, value);
        }

        /// <summary>
        /// Dictionary mapping cable tray series headers to the corresponding Revit cable tray <see cref="ElementId"/> for
        /// the entries that have a selection.
        /// </summary>
        public Dictionary<string, ElementId> SelectedCableTraySeriesIds => this.CableTraySeriesMaps.Cast<HeaderAndComboVM>().Where(
            x => x.SelectedItem1 != null).ToDictionary(x => x.Header, x => new ElementId(x.SelectedItem1.Id));
    }
}
