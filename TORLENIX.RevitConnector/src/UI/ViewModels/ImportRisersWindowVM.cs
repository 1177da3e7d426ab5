/*
 * Wraps three lists of mapping rows for system types, pipe or duct series and insulation series in
 * collection views, and reads the user's choices back out of them. Each result property walks its
 * view when it is read, skips rows with no selection, and builds a new dictionary from the chosen
 * item ids. The constructor's inputs set which views exist and whether a second type column is
 * shown.
 */
using Autodesk.Revit.DB;
using BrivoLin.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
    /// <summary>
    /// VM for the "specify serie mapping" window
    /// </summary>
    public class ImportRisersWindowVM : WindowVM
    {

        /// <summary>
        /// VM for the "specify serie mapping" window
        /// </summary>
        /// <param name="systemTypes"></param>
        /// <param name="curveSerieMaps"></param>
        /// <param name="insuSerieMaps"></param>
        public ImportRisersWindowVM(List<HeaderAndComboVM> systemTypes, List<HeaderAndComboVM> curveSerieMaps, List<HeaderAndComboVM> insuSerieMaps)
        {
            SystemTypes = new ListCollectionView(systemTypes);
            CurveSerieMaps = new ListCollectionView(curveSerieMaps);
            // An insulation view is made only for a non-empty list; a null or empty list leaves it
            // null, and the insulation result below then falls back to an empty dictionary.
            InsuSerieMaps  = insuSerieMaps?.Count > 0 ? new ListCollectionView(insuSerieMaps) : null;
            // A second column is needed only if at least one series row has a non-empty ItemList2;
            // a null ItemList2 counts as empty, so all-null lists give false.
            TwoColumns = curveSerieMaps.Any(x => x.ItemList2?.Count > 0);
        }

        public ListCollectionView SystemTypes
        {
            get => PropertyValue(() => SystemTypes);
            set => SetPropertyValue(() => SystemTypes, value);
        }

        public ListCollectionView CurveSerieMaps
        {
            get => PropertyValue(() => CurveSerieMaps);
            set => SetPropertyValue(() => CurveSerieMaps, value);
        }
        public ListCollectionView InsuSerieMaps
        {
            get => PropertyValue(() => InsuSerieMaps);
            set => SetPropertyValue(() => InsuSerieMaps, value);
        }

        /// <summary>
        /// Result - system type mappings
        /// <list type="bullet">
        /// <item>key - id of the belvilix system</item>
        /// <item>value - ElementId of the selected Revit system type</item>
        /// </list>
        /// </summary>
        public Dictionary<string, ElementId> SelectedSystemTypeIds
        {
            // Keyed by row Id, not Header, so two rows with the same Id make ToDictionary throw;
            // for example, three rows with one left unselected yield two entries.
            get => this.SystemTypes
                .Cast<HeaderAndComboVM>()
                .Where(x => x.SelectedItem1 != null)
                .ToDictionary(x => x.Id, x => new ElementId(x.SelectedItem1.Id));
        }
        /// <summary>
        /// Result - serie mappings 
        /// <list type="bullet">
        /// <item>key - header of the belvilix serie</item>
        /// <item>value - ElementId of the selected Revit type</item>
        /// </list>
        /// </summary>
        public Dictionary<string, ElementId> SelectedCircTypeIds
        {
            // Circular types come from the first combo of each series row, keyed by Header, so
            // duplicate headers among selected rows throw.
            get => this.CurveSerieMaps
                .Cast<HeaderAndComboVM>()
                .Where(x => x.SelectedItem1 != null)
                .ToDictionary(x => x.Header, x => new ElementId(x.SelectedItem1.Id));
        }

        /// <summary>
        /// Result - serie mappings 
        /// <list type="bullet">
        /// <item>key - header of the belvilix serie</item>
        /// <item>value - ElementId of the selected Revit type</item>
        /// </list>
        /// </summary>
        public Dictionary<string, ElementId> SelectedRectTypeIds
        {
            // Rectangular types read the second combo of the same rows, so one row with both
            // combos set appears in both this and the circular result.
            get => this.CurveSerieMaps
                .Cast<HeaderAndComboVM>()
                .Where(x => x.SelectedItem2 != null)
                .ToDictionary(x => x.Header, x => new ElementId(x.SelectedItem2.Id));
        }

        /// <summary>
        /// Result - insulation serie mappings 
        /// <list type="bullet">
        /// <item>key - header of the belvilix insulation serie</item>
        /// <item>value - ElementId of the selected Revit insulation type</item>
        /// </list>
        /// </summary>
        public Dictionary<string, ElementId> SelectedInsulationTypeIds
        {
            // When InsuSerieMaps is null, the ?. chain yields null and ?? supplies an empty
            // dictionary, so callers never get null.
            get => this.InsuSerieMaps?
                .Cast<HeaderAndComboVM>()
                .Where(x => x.SelectedItem1 != null)
                .ToDictionary(x => x.Header, x => new ElementId(x.SelectedItem1.Id)) ?? new Dictionary<string, ElementId>();
        }
        /// <summary>
        /// Set once by the constructor from the series rows.
        /// </summary>
        public bool TwoColumns
        {
            get => PropertyValue(() => TwoColumns);
            set => SetPropertyValue(() => TwoColumns, value);
        }
    }
}
