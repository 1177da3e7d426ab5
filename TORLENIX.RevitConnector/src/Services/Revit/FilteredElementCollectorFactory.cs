/*
 * Creates Revit element collectors that search either the whole document or only the active view,
 * depending on the caller's flag and the stored ExportOnlyInView setting.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Export;
using TORLENIX.RevitConnector.Interfaces.Revit;

namespace TORLENIX.RevitConnector.Services.Revit
{
    public class FilteredElementCollectorFactory : IFilteredElementCollectorFactory
    {
        private readonly ISettingsService _settingsService;

        public FilteredElementCollectorFactory(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public FilteredElementCollector CreateElementCollector(
            Document document,
            bool applyViewFiltering,
            BuiltInParameter phaseParameter = BuiltInParameter.PHASE_CREATED)
        {
            // View scoping needs both the caller's request and a setting that compares equal to
            // true; any other setting value keeps the collector document-wide.
            var filterByView = applyViewFiltering &&
                _settingsService.GetBooleanSetting(ExportSetting.ExportOnlyInView) == true;

            // A view-scoped collector returns only elements visible in the active view.
            var collector = filterByView
                ? new FilteredElementCollector(document, document.ActiveView.Id)
                : new FilteredElementCollector(document);

            return collector;
        }
    }
}
