/*
 * Imports vertical risers from a design model revision into a Revit document as ducts for
 * ventilation or pipes for other disciplines, and updates or deletes risers left by earlier
 * imports. ImportRisers loads project settings, asks for a revision, fetches storeys and risers,
 * checks levels and shows a selection window built by GetWindowVM. Inside one transaction group,
 * CreateAndUpdateRisers matches each riser service to an existing curve or creates one, then
 * DeleteObsoleteElements removes stamped elements no longer matched, and SaveUISettings stores the
 * window choices. ImportRisers sets _revitProjectInfo and _disciplineId, which every other method
 * reads, so it must run first. The supply and return caches are filled lazily by GetExistingRisers
 * and then shared by all helpers.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using TORLENIX.QuariLia.Common.Extensions.MEP;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.MEP;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.Views;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.Comparers;
using BrivoLin.Framework.Revit;
using BrivoLin.ViewModels;
using BrivoLin.ViewModels.Interfaces;
using BrivoLin.Views.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TORLENIX.RevitConnector.Services.Import
{
    /// <summary>
    /// Not reentrant: each import run keeps its state in instance fields, and the riser caches are
    /// reused by every helper once built.
    /// </summary>
    public class ImportRisersService : IImportRisersService
    {
        // Interfaces
        #region Interfaces

        private readonly IRevitProject _revitProject;
        /// <summary>
        /// Provides the storeys and risers of a chosen design model revision; both calls collect
        /// problem details into the OperationResult that ImportRisers passes in.
        /// </summary>
        private readonly IMC3ApiService _MC3Service;
        private readonly ILevelService _levelService;
        private readonly IRevitMepCurveService _revitMepCurveService;
        private readonly IRevitSystemService _revitSystemService;
        private readonly IDesignModelOptionService _designModelOptionService;
        private readonly IReportService _reportService;

        #endregion

        // Main variables
        #region Variables

        private readonly static string vmId = Guid.NewGuid().ToString();

        /// <summary>
        /// Part-type value compared with a pipe fitting family's FAMILY_CONTENT_PART_TYPE
        /// parameter; on a match, GetNeighbourFittingIds and ConnectOverlappingRisers also gather
        /// the fittings next to that one.
        /// </summary>
        private const int TransitionPartType = 32;

        /// <summary>
        /// Set at the start of ImportRisers and written back by SaveUISettings; GetWindowVM reads
        /// the earlier choices from it, so nothing else may run before ImportRisers has set it.
        /// </summary>
        private RevitProjectInfo _revitProjectInfo;
        /// <summary>
        /// Drives every duct-or-pipe branch in this class: Ventilation takes the duct path and any
        /// other value takes the pipe path.
        /// </summary>
        private DisciplineId _disciplineId;
        /// <summary>
        /// Cache of previously imported elements (risers and their fittings), keyed by the TORLENIX
        /// riser id stored on each element. Supply and return are kept apart because one riser id
        /// carries both a supply and a return service. Both are filled together on first use and
        /// are not rebuilt later within this instance.
        /// </summary>
        private Dictionary<string, List<ElementId>> _suppyRisers;
        private Dictionary<string, List<ElementId>> _returnRisers;

        #endregion

        // Constructor
        #region Constructor
        public ImportRisersService(IRevitProject revitProject, IMC3ApiService MC3Service, 
            ILevelService levelService, IRevitMepCurveService revitMepCurveService, IRevitSystemService revitSystemService, 
            IDesignModelOptionService designModelOptionService, IReportService reportService)
        {
            _revitProject = revitProject;
            _MC3Service = MC3Service;
            _levelService = levelService;
            _revitMepCurveService = revitMepCurveService;
            _revitSystemService = revitSystemService;
            _designModelOptionService = designModelOptionService;
            _reportService = reportService;
        }

        #endregion

        // Public functions
        #region Public functions

        public bool ImportRisers(Document document, DisciplineId disciplineId)
        {
            // The project settings hold the design model ids and the previous window selections;
            // without them there is nothing to import from, so the run ends with an error.
            _revitProjectInfo = _revitProject.GetProjectInfo(document);
            if (_revitProjectInfo == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_MissingProjectInfo);
                return false;
            }

            // Stored before any lookup, because GetWindowVM, GetExistingRisers and the creation
            // code all branch on it.
            _disciplineId = disciplineId;

            // Ventilation reads the vent design model id; every other discipline reads the pipe
            // design model id.
            string designModel = disciplineId == DisciplineId.Ventilation ? _revitProjectInfo.VentDesignModelId : _revitProjectInfo.PipeDesignModelId;
            if (string.IsNullOrEmpty(designModel))
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_DesignModelNotSelected);
                return false;
            }

            // Get storeys data from API
            OperationResult result = new OperationResult();
            // A null revision ends the import here without adding any report message of its own.
            int? versionNro = _designModelOptionService.ShowRevisionSelection(designModel, true);
            if (versionNro == null)
            {
                return false; 
            }
            // Fails both when the call fails and when it returns no storeys; the generic error
            // comes first, then the details collected in result are appended.
            if (!_MC3Service.GetStoreysFromDesignModel(designModel, out List<McBuildingStorey> storeys, versionNro, result) || (storeys?.Count ?? 0) == 0)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoStoreys);
                _reportService.Append(result);
                return false;
            }
            // Each storey is wrapped with the other three constructor arguments null, just enough
            // for the level check that follows.
            List<BuildingStoreyData> designModelStoreys = [.. storeys.Select(x => new BuildingStoreyData(x, null, null, null))];

            // When the design model storeys don't match the document's levels the import stops; no
            // message is added at this point.
            if (!_levelService.ValidateDesignModelStories(document, designModelStoreys))
            {
                return false;
            }

            // Get risers from API
            if (!_MC3Service.GetRisers(designModel, versionNro, out List<McRiser> allRisers, result) || (allRisers?.Count ?? 0) == 0)
            {
                // Same handling as for storeys: a failed call and an empty riser list both stop
                // the import before any window is shown.
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoRisers);
                _reportService.Append(result);
                return false;
            }

            // Show window
            ImportRisersWindow window = new ImportRisersWindow();
            // Built before the window opens, with earlier choices preselected; its selected-id
            // dictionaries are read afterwards by CreateAndUpdateRisers and SaveUISettings.
            var window2VM = GetWindowVM(document, allRisers);
            // vmId is a single static GUID for the process, so every window shown by this class
            // uses the same configuration id.
            var configuration = WindowConfiguration.Create(window2VM, vmId, WindowConfigurationFLags.CloseOnLostFocus);
            // When ShowWindow returns false the method returns before any transaction is opened,
            // so the document stays unchanged.
            if (!WindowManager.Instance.ShowWindow(window, configuration))
            {
                return false;
            }


            // Create risers
            bool importResult = true;
            // The group merges the main transaction, which ConnectOverlappingRisers commits and
            // restarts in the middle, into one undo step through Assimilate.
            using (TransactionGroup transGroup = new TransactionGroup(document, Localizations.Transaction_ImportRisers))
            {
                transGroup.Start();

                using (Transaction mainTransaction = new Transaction(document, "Create risers"))
                {
                    mainTransaction.Start();

                    // A false result only marks the run as partly failed; the transaction is still
                    // committed and obsolete elements are still deleted.
                    if (!CreateAndUpdateRisers(document, allRisers, window2VM, mainTransaction, out Dictionary<ElementId, McRiser> updatedElements))
                    {
                        importResult = false;
                    }

                    if (updatedElements != null)
                    {
                        // Any cached riser element that does not appear in updatedElements is
                        // deleted, so the order matters: creation and matching must be complete
                        // first.
                        DeleteObsoleteElements(document, updatedElements);
                    }

                    mainTransaction.Commit();
                }
                // Saved after the element work but still inside the group, so the selections
                // persist even when some risers failed.
                SaveUISettings(document, window2VM);

                // Assimilate merges the committed transactions into a single undo entry named by
                // the group.
                transGroup.Assimilate();
            }

            // True only if no step in CreateAndUpdateRisers reported a failure; deletions and
            // saved settings do not affect it.
            return importResult;
        }

        #endregion

        // Private functions
        #region Private functions

        private void SaveUISettings(Document document, ImportRisersWindowVM vm)
        {
            // Stores UniqueIds rather than ElementIds, because GetWindowVM matches saved choices
            // by UniqueId; a selection whose element is not found is stored as an empty string.
            // The indexer needs every one of these service keys in the view model, and a missing
            // key throws.
            if (_disciplineId == DisciplineId.Ventilation)
            {
                _revitProjectInfo.DuctSystems = new Dictionary<string, string>
                {
                    {"Supply", document.GetElement(vm.SelectedSystemTypeIds["HVAC_V_SA"])?.UniqueId ?? string.Empty },
                    {"Return", document.GetElement(vm.SelectedSystemTypeIds["HVAC_V_EA"])?.UniqueId ?? string.Empty }
                };

                // Keys stay the series names shown as rows in the window; only the values are
                // turned into UniqueIds.
                _revitProjectInfo.CircDuctTypes = vm.SelectedCircTypeIds.ToDictionary(
                    x => x.Key, 
                    x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);

                _revitProjectInfo.RectDuctTypes = vm.SelectedRectTypeIds.ToDictionary(
                    x => x.Key,
                    x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);

                _revitProjectInfo.DuctInsulationTypes = vm.SelectedInsulationTypeIds.ToDictionary(
                    x => x.Key,
                    x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);
            }
            else
            {
                // Heating and cooling each keep their own supply and return system type under
                // separate keys.
                _revitProjectInfo.PipeSystems = new Dictionary<string, string>
                {
                    {"HeatingSupply", document.GetElement(vm.SelectedSystemTypeIds["HVAC_HS"])?.UniqueId ?? string.Empty },
                    {"HeatingReturn", document.GetElement(vm.SelectedSystemTypeIds["HVAC_HR"])?.UniqueId ?? string.Empty },
                    {"CoolingSupply", document.GetElement(vm.SelectedSystemTypeIds["HVAC_CS"])?.UniqueId ?? string.Empty },
                    {"CoolingReturn", document.GetElement(vm.SelectedSystemTypeIds["HVAC_CR"])?.UniqueId ?? string.Empty }
                };

                // For pipes the round-type selections are saved as the pipe types, since pipe rows
                // have no rectangular list.
                _revitProjectInfo.PipeTypes = vm.SelectedCircTypeIds.ToDictionary(
                    x => x.Key,
                    x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);

                // Insulation choices are saved per insulation series name, the same keys
                // GetWindowVM looks up next time.
                _revitProjectInfo.PipeInsulationTypes = vm.SelectedInsulationTypeIds.ToDictionary(
                    x => x.Key,
                    x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);
            }
            // Writes the updated settings back to the document so the next import preselects the
            // same choices.
            _revitProject.SetProjectInfo(_revitProjectInfo, document);
        }

        /// <summary>
        /// Builds three groups of rows for the window: system types per service, curve types per
        /// series name and insulation types per insulation series name, each preselecting the
        /// earlier saved choice.
        /// </summary>
        private ImportRisersWindowVM GetWindowVM(Document document, List<McRiser> mcRisers)
        {
            List<HeaderAndComboVM> systemsVM = [];

            if (_disciplineId == DisciplineId.Ventilation)
            {
                // When nothing was saved, TryGetValue leaves the string null, Equals then returns
                // false for every item and no system is preselected.
                _revitProjectInfo.DuctSystems.TryGetValue("Supply", out string selectedSupplySystem);
                _revitProjectInfo.DuctSystems.TryGetValue("Return", out string selectedReturnSystem);

                // Supply and return system types come back as separate lists, each feeding its own
                // combo.
                _revitSystemService.GetRevitDuctSystemTypes(document, out var supplySystems, out var returnSystems);

                // Each item carries the element id value; IsSelected marks the system whose
                // UniqueId was saved earlier. Sort relies on SimpleItemVM's own ordering.
                List<SimpleItemVM> comboVM1 = [.. supplySystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedSupplySystem) })];
                comboVM1.Sort();

                List<SimpleItemVM> comboVM2 = [.. returnSystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedReturnSystem) })];
                comboVM2.Sort();

                // The last argument is the service id under which the chosen system type is keyed;
                // CreateAndUpdateRisers later looks up new risers' systems by these same service
                // ids.
                systemsVM.Add(new HeaderAndComboVM(Localizations.Dialog_Supply, comboVM1, null, "HVAC_V_SA"));
                systemsVM.Add(new HeaderAndComboVM(Localizations.Dialog_Return, comboVM2, null, "HVAC_V_EA"));
            }
            else
            {
                _revitProjectInfo.PipeSystems.TryGetValue("HeatingSupply", out string selectedHSSystem);
                _revitProjectInfo.PipeSystems.TryGetValue("HeatingReturn", out string selectedHRSystem);
                _revitProjectInfo.PipeSystems.TryGetValue("CoolingSupply", out string selectedCSSystem);
                _revitProjectInfo.PipeSystems.TryGetValue("CoolingReturn", out string selectedCRSystem);

                // Hydronic types serve heating and cooling alike, so the supply list feeds two
                // combos and the return list two, each with its own saved selection.
                _revitSystemService.GetRevitHydronicSystemTypes(document, out var supplySystems, out var returnSystems);

                List<SimpleItemVM> comboVM1 = [.. supplySystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedHSSystem) })];
                comboVM1.Sort();

                List<SimpleItemVM> comboVM2 = [.. returnSystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedHRSystem) })];
                comboVM2.Sort();

                List<SimpleItemVM> comboVM3 = [.. supplySystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedCSSystem) })];
                comboVM3.Sort();

                List<SimpleItemVM> comboVM4 = [.. returnSystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedCRSystem) })];
                comboVM4.Sort();

                systemsVM.Add(new HeaderAndComboVM(Localizations.Dialog_HeatingSupply, comboVM1, null, "HVAC_HS"));
                systemsVM.Add(new HeaderAndComboVM(Localizations.Dialog_HeatingReturn, comboVM2, null, "HVAC_HR"));
                systemsVM.Add(new HeaderAndComboVM(Localizations.Dialog_CoolingSupply, comboVM3, null, "HVAC_CS"));
                systemsVM.Add(new HeaderAndComboVM(Localizations.Dialog_CoolingReturn, comboVM4, null, "HVAC_CR"));
            }

            // Only services with a non-empty series name count, and duplicates are dropped, so
            // each series name becomes one row in the window.
            var seriesNames = mcRisers.Where(x => x.Services != null).SelectMany(x => x.Services.Where(a => !string.IsNullOrEmpty(a.ServiceProps?.SeriesName)).Select(y => y.ServiceProps?.SeriesName)).Distinct().Cast<string>().ToList();
            seriesNames.Sort(new NaturalStringComparer());

            // For ventilation both round and rectangular type lists are loaded; for pipes
            // rectDuctTypes stays null, which leaves every row's rectangular list null.
            List<MepCurveSerieData> ductSeries = null;
            List<MepCurveSerieData> rectDuctTypes = null;
            Dictionary<string, string> circTypes = null;
            if (_disciplineId == DisciplineId.Ventilation)
            {
                _revitMepCurveService.GetRevitDuctSeries(document, out ductSeries, out rectDuctTypes);
                circTypes = _revitProjectInfo.CircDuctTypes;
            }
            else
            {
                _revitMepCurveService.GetRevitPipeSeries(document, out ductSeries);
                circTypes = _revitProjectInfo.PipeTypes;
            }

            List <HeaderAndComboVM> serviesVM = [];
            foreach (var serie in seriesNames)
            {
                // Looked up by series name; a series with no saved entry gets no preselected type.
                circTypes.TryGetValue(serie, out string selectedCircType);
                List<SimpleItemVM> circSerieVM = [.. ductSeries.Select(x => new SimpleItemVM(x.Name, x.Id) { IsSelected = x.UniqueId.Equals(selectedCircType) })];
                circSerieVM.Sort();

                List<SimpleItemVM> rectSerieVM = null;
                // Rectangular choices only exist for ducts, and they are read from their own saved
                // dictionary.
                if (rectDuctTypes != null)
                {
                    _revitProjectInfo.RectDuctTypes.TryGetValue(serie, out string selectedRectType);
                    rectSerieVM = [.. rectDuctTypes.Select(x => new SimpleItemVM(x.Name, x.Id) { IsSelected = x.UniqueId.Equals(selectedRectType) })];
                    rectSerieVM.Sort();
                }

                serviesVM.Add(new HeaderAndComboVM(serie, circSerieVM, rectSerieVM));
            }

            // Insulation series names are gathered the same way as curve series names: non-empty,
            // distinct and then sorted.
            var insuSerieNames = mcRisers.Where(x => x.Services != null).SelectMany(x => x.Services.Where(a => !string.IsNullOrEmpty(a.ServiceProps?.InsulationSeriesName)).Select(y => y.ServiceProps?.InsulationSeriesName)).Distinct().Cast<string>().ToList();
            insuSerieNames.Sort(new NaturalStringComparer());

            List<ElementType> insulationSeries = null;
            Dictionary<string, string> insuTypes = null;
            if (_disciplineId == DisciplineId.Ventilation)
            {
                insulationSeries = [.. _revitMepCurveService.GetRevitDuctInsulationSeries(document).Cast<ElementType>()];
                insuTypes = _revitProjectInfo.DuctInsulationTypes;
            }
            else
            {
                insulationSeries = [.. _revitMepCurveService.GetRevitPipeInsulationSeries(document).Cast<ElementType>()];
                insuTypes = _revitProjectInfo.PipeInsulationTypes;
            }

            List<HeaderAndComboVM> insuSeriesVM = [];
            foreach (var insu in insuSerieNames)
            {
                string selectedInsuType = string.Empty;
                // With no saved choice, an insulation type named exactly like the series is
                // preselected; if none has that name, FirstOrDefault gives null and nothing is
                // selected.
                if (!insuTypes.TryGetValue(insu, out selectedInsuType))
                {
                    selectedInsuType = insulationSeries.Where(x => x.Name.Equals(insu)).Select(x => x.UniqueId).FirstOrDefault();
                }
                List<SimpleItemVM> insuSerieVM = [.. insulationSeries.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedInsuType) })];
                insuSerieVM.Sort();

                insuSeriesVM.Add(new HeaderAndComboVM(insu, insuSerieVM));
            }

            // The three row lists become the systems, curve series and insulation rows; the
            // selected-id dictionaries read after the window closes come from this object.
            ImportRisersWindowVM window2VM = new ImportRisersWindowVM(systemsVM, serviesVM, insuSeriesVM);
            return window2VM;
        }

        /// <summary>
        /// Finds the curve made for one riser service by an earlier import: it picks the supply or
        /// return cache by service id, then the curve nearest to the service position.
        /// </summary>
        private MEPCurve GetExistingMepCurve(Document document, string riserId, Service service)
        {
            // Fills both caches on first use; they are never rebuilt afterwards, so elements
            // created during this run are not in them.
            if (_suppyRisers == null || _returnRisers == null)
            {
                GetExistingRisers(document, out _suppyRisers, out _returnRisers);
            }

            List<ElementId> supplyRiser = null;
            // These three service ids search the supply cache; any other service id, including ids
            // not listed here, searches the return cache.
            if (service.ServiceId.Equals("HVAC_V_SA") || service.ServiceId.Equals("HVAC_HS") || service.ServiceId.Equals("HVAC_CS"))
            {
                _suppyRisers.TryGetValue(riserId, out supplyRiser);
            }
            else
            {
                _returnRisers.TryGetValue(riserId, out supplyRiser);
            }

            // No cached elements for this riser id means the service will be created as a new
            // riser.
            if (supplyRiser == null || supplyRiser.Count == 0)
            {
                return null;
            }

            // Converted from millimetres to internal units the same way as when risers are
            // created, so the distances below compare like with like.
            XYZ pivotPoint = MC3GeometryUtils.CreateTransformedXYZ(service.Position.Point, UnitTypeId.Millimeters);

            // The cache also holds fittings and ids whose elements no longer exist; only MEPCurves
            // that still exist are candidates.
            var riserCurves = supplyRiser.Select(x => document.GetElement(x)).Where(x => x != null && x is MEPCurve).Cast<MEPCurve>().ToList();
            if (riserCurves == null || riserCurves.Count == 0)
            {
                return null;
            }

            MEPCurve result = null;
            double minDist = double.MaxValue;
            foreach (var curve in riserCurves)
            {
                // Each candidate is measured from its lowest end connector, and the nearest wins;
                // e.g. bottoms 0.1 and 2.0 feet away pick the first. A tie keeps the earlier
                // curve, since only a strictly smaller distance replaces it.
                XYZ riserPoint = curve.EndConnectorsMechanical().OrderBy(x => x.Origin.Z).First().Origin;
                if (riserPoint.DistanceTo(pivotPoint) < minDist)
                {
                    minDist = riserPoint.DistanceTo(pivotPoint);
                    result = curve;
                }
            }

            return result;
        }

        /// <summary>
        /// For every riser service it updates the matched existing curve or creates a new one, then
        /// sets size, rotation and insulation, refreshes attached fittings and stamps the riser id.
        /// updatedElements lists everything kept so obsolete elements can be deleted afterwards.
        /// </summary>
        private bool CreateAndUpdateRisers(Document document, List<McRiser> mcRisers, ImportRisersWindowVM vm, Transaction transaction, out Dictionary<ElementId, McRiser> updatedElements)
        {
            bool mainResult = true;
            // Holds every curve and fitting this run kept or created, mapped to its riser;
            // DeleteObsoleteElements removes any cached riser element that is missing from it.
            updatedElements = [];

            if (_suppyRisers == null || _returnRisers == null)
            {
                GetExistingRisers(document, out _suppyRisers, out _returnRisers);
            }
            // Built once before the loop; CheckAndDeleteFittings may replace it through ref after
            // deleting fittings.
            Dictionary<ElementId, List<ElementId>> neighbourFittings = GetNeighbourFittingIds(document);
            // Only updated curves are recorded here; new curves are created between their end
            // points already and need no adjustment.
            Dictionary<ElementId, (XYZ topPoint, XYZ botPoint)> riserEndPoints = [];

            foreach (McRiser riser in mcRisers)
            {
                foreach (var service in riser.GetServicesAsList())
                {
                    // Services without a position, size or series name are skipped silently,
                    // producing no element and no report message.
                    if (service?.Position?.Point == null || service.Size == null)
                    {
                        continue;
                    }
                    if (service.ServiceProps?.SeriesName == null)
                    {
                        continue;
                    }

                    // A riser whose storey has no matching level reports an error and skips this
                    // service; the other services still run.
                    BuildingStoreyData level = _levelService.GetDesignModelStoreyById(document, riser.StoreyId);
                    if (level?.Level == null)
                    {
                        _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing);
                        mainResult = false;
                        continue;
                    }

                    // A non-null result means an earlier import made this riser, so it is updated
                    // instead of created.
                    MEPCurve riserCurve = GetExistingMepCurve(document, riser.EntityId, service);
                    bool updateOldCurve = riserCurve != null;

                    // Round sizes use the round type chosen for the series, others the rectangular
                    // one. The series must have an entry in that dictionary: a missing key throws,
                    // and this line is outside the try below.
                    ElementId seriesTypeId = service.Size.IsRound ? vm.SelectedCircTypeIds[service.ServiceProps.SeriesName] : vm.SelectedRectTypeIds[service.ServiceProps.SeriesName];
                    // A missing or unselected insulation series leaves insuSerieId null, which
                    // makes Insulate remove existing insulation and add none.
                    vm.SelectedInsulationTypeIds.TryGetValue(service.ServiceProps.InsulationSeriesName ?? string.Empty, out ElementId insuSerieId);
                    // Thickness defaults to 50 mm when the service gives none, then becomes
                    // internal feet: 50 mm is about 0.164 ft.
                    double insuThickness = RevitUnitUtils.ConvertToInternalUnits(service.ServiceProps.InsulationThickness_mm.GetValueOrDefault(50.0), UnitTypeId.Millimeters);

                    // Without type data the size check below could not be done, so the service is
                    // skipped.
                    if (!_revitMepCurveService.GetCurveSerieData(document, seriesTypeId, out var serieInfo) || serieInfo == null)
                    {
                        _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserCreationFailed);
                        mainResult = false;
                        continue;
                    }

                    try
                    {
                        // The riser spans one storey at the service's XY: from the level's project
                        // elevation up by the storey height. E.g. elevation 10 ft and a storey
                        // height of 3000 mm give a top at 10 + 9.843 = 19.843 ft.
                        XYZ midpoint = MC3GeometryUtils.CreateTransformedXYZ(service.Position.Point, UnitTypeId.Millimeters);
                        XYZ botMid = new XYZ(midpoint.X, midpoint.Y, level.Level.ProjectElevation);
                        XYZ topMid = new XYZ(midpoint.X, midpoint.Y, level.Level.ProjectElevation + RevitUnitUtils.ConvertToInternalUnits(level.StoreyHeight_mm, UnitTypeId.Millimeters));

                        if (updateOldCurve)
                        {
                            if (riserCurve == null)
                            {
                                continue;
                            }

                            // With worksharing, a curve held by another user is reported with that
                            // user's name and left untouched.
                            if (!document.PermissionToEditElement(riserCurve.Id, out var user))
                            {
                                _reportService.AddMessage(ResultType.Error, $"{Localizations.Error_RiserReserved}: {user}", riserCurve);
                                mainResult = false;
                                continue;
                            }

                            // Runs before any type change or move so mismatched or dangling
                            // fittings are gone first; it may also refresh neighbourFittings
                            // through ref.
                            if (!CheckAndDeleteFittings(document, service, riserCurve, seriesTypeId, ref neighbourFittings))
                            {
                                mainResult = false;
                                continue;
                            }

                            // Check system type
                            if (riserCurve.GetTypeId() != seriesTypeId)
                            {
                                // The curve is first cut loose from non-riser neighbours; false
                                // means a neighbour was reserved by another user.
                                if (!DisconnectRiserFromNetwork(document, riserCurve))
                                {
                                    mainResult = false;
                                    continue;
                                }
                                // Changing the type keeps the element and its stamped riser id.
                                riserCurve.ChangeTypeId(seriesTypeId);
                            }

                            // Check level
                            RevitParameterUtils.SetElementIdParameter(riserCurve, BuiltInParameter.RBS_START_LEVEL_PARAM, level.Level.Id);

                            // Check location
                            List<Connector> connectors = [.. riserCurve.EndConnectorsMechanical().OrderBy(x => x.Origin.Z)];
                            // Only the horizontal offset is compared, since Z is zeroed on both
                            // points; vertical extent is left to AdjustRiserEndpoints.
                            XYZ bottomPoint = connectors.First().Origin;
                            XYZ moveDist = new XYZ(midpoint.X, midpoint.Y, 0).Subtract(new XYZ(bottomPoint.X, bottomPoint.Y, 0));
                            // Offsets of 0.0001 internal units or less are ignored, so rounding
                            // differences don't cause a disconnect and move.
                            if (moveDist.GetLength() > 0.0001)
                            {
                                if (!DisconnectRiserFromNetwork(document, riserCurve))
                                {
                                    mainResult = false;
                                    continue;
                                }
                                // A failed move is reported against the curve and the service is
                                // skipped.
                                if (!riserCurve.Location.Move(moveDist))
                                {
                                    _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserMoveFailed, riserCurve);
                                    mainResult = false;
                                    continue;
                                }
                            }
                            
                            // Save riser as updated
                            riserEndPoints.Add(riserCurve.Id, (botMid, topMid));
                        }
                        else
                        {
                            // New riser
                            if (!vm.SelectedSystemTypeIds.TryGetValue(service.ServiceId, out ElementId revitSystemId))
                            {
                                // A new riser needs the system type chosen for its service id;
                                // without one nothing is created.
                                _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserMissingSystem);
                                mainResult = false;
                                continue;
                            }

                            if (_disciplineId == DisciplineId.Ventilation)
                            {
                                // Created directly between the storey's bottom and top mid points,
                                // so its end points need no later adjustment.
                                riserCurve = Duct.Create(document, revitSystemId, seriesTypeId, level.Level.Id, botMid, topMid);
                            }
                            else
                            {
                                riserCurve = Pipe.Create(document, revitSystemId, seriesTypeId, level.Level.Id, botMid, topMid);
                            }
                        }

                        // Check size
                        if (!serieInfo.IsValidSize(service.Size))
                        {
                            // An invalid size reports the series name and requested size, and
                            // skips insulation, fittings and id stamping for this service.
                            _reportService.AddMessage(ResultType.Error, $"{(_disciplineId == DisciplineId.Ventilation ? Localizations.Error_RiserInvalidDuctSize : Localizations.Error_RiserInvalidPipeSize)}: {serieInfo.Name} / {service.Size}");
                            mainResult = false;
                            continue;
                        }

                        // Check rotation
                        if (service.Position?.AngleInXyPlane != null)
                        {
                            // The current angle of the curve's normal, measured from the Y axis
                            // around Z, in degrees; the applied rotation is the difference, e.g. a
                            // target of 90 with a current 30 rotates by 60.
                            double baseAngle = XYZ.BasisY.AngleOnPlaneTo(riserCurve.Normal(), XYZ.BasisZ) * 180 / Math.PI;
                            if (!riserCurve.LocationRotate(service.Position.AngleInXyPlane.GetValueOrDefault() - baseAngle))
                            {
                                _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserRotate, riserCurve);
                                mainResult = false;
                                continue;
                            }
                        }

                        // Check size
                        if (service.Size.IsRound)
                        {
                            // Round ducts and round pipes use different diameter parameters;
                            // values go in as millimetres and are converted by the utility.
                            var paramId = riserCurve is Duct ? BuiltInParameter.RBS_CURVE_DIAMETER_PARAM : BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
                            RevitParameterUtils.SetDoubleParameter(riserCurve, paramId, service.Size.Diameter.Value, UnitTypeId.Millimeters);
                        }
                        else
                        {
                            // Non-round sizes set width and height, the duct parameters for
                            // rectangular sections.
                            RevitParameterUtils.SetDoubleParameter(riserCurve, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, service.Size.Width.Value, UnitTypeId.Millimeters);
                            RevitParameterUtils.SetDoubleParameter(riserCurve, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, service.Size.Height.Value, UnitTypeId.Millimeters);
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception from geometry or the Revit API skips this service with a
                        // generic error; changes made before the throw stay in the open
                        // transaction and are committed later.
                        _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserCreationFailed);
                        mainResult = false;
                        continue;
                    }

                    // An insulation failure marks the run but still lets fitting updates and id
                    // stamping happen.
                    if (!Insulate(document, riserCurve.Id, insuSerieId, insuThickness))
                    {
                        mainResult = false;
                    }

                    // The map was built from cached curves, so curves created during this run have
                    // no entry and skip this step.
                    if (neighbourFittings.TryGetValue(riserCurve.Id, out var neighbourFittingIds) && neighbourFittingIds != null)
                    {
                        if (!UpdateFittings(riserCurve, neighbourFittingIds, riser, insuSerieId, insuThickness, updatedElements))
                        {
                            mainResult = false;
                        }
                    }

                    // Stamps the riser id on the element; GetExistingRisers finds the element by
                    // this value in later imports.
                    MC3DataStorage storage = new MC3DataStorage(riserCurve);
                    storage.MC3Guid = riser.EntityId;
                    storage.SaveSettings();

                    // Guards against the same curve being matched again, for example by another
                    // service of this riser.
                    if (!updatedElements.ContainsKey(riserCurve.Id))
                    {
                        updatedElements.Add(riserCurve.Id, riser);
                    }
                }
            }

            // End points are fixed after all moves, then overlapping ends are joined; the joining
            // step commits and restarts the transaction.
            AdjustRiserEndpoints(document, riserEndPoints);
            ConnectOverlappingRisers(document, updatedElements, transaction);

            return mainResult;
        }

        /// <summary>
        /// Removes fittings around an existing riser curve before it is changed: all of them when
        /// the curve's type or size no longer matches, otherwise only those with a free end.
        /// </summary>
        private bool CheckAndDeleteFittings(Document document, Service service, MEPCurve mepCurve, ElementId serieId, ref Dictionary<ElementId, List<ElementId>> neighbourFittings)
        {
            bool mainResult = true;

            // A curve with no riser fittings has nothing to check.
            if (!neighbourFittings.TryGetValue(mepCurve.Id, out var neighbourFittingIds) || neighbourFittingIds == null)
            {
                return true;
            }

            // The size is compared on the first end connector only; a mismatch there or in type
            // means every attached fitting is deleted.
            bool wrongSerieOrSize = mepCurve.GetTypeId() != serieId || !mepCurve.EndConnectorsMechanical().First().SizeEquals(service.Size, UnitTypeId.Millimeters);
            bool fittingRemoved = false;
            foreach (var fittingId in neighbourFittingIds)
            {
                Element fitting = document.GetElement(fittingId);
                if (fitting == null)
                {
                    continue;
                }

                if (wrongSerieOrSize)
                {
                    // A reserved fitting is reported and left in place, while the other fittings
                    // are still deleted.
                    if (!document.PermissionToEditElement(fitting.Id, out var user))
                    {
                        _reportService.AddMessage(ResultType.Error, $"{Localizations.Error_RiserFittingReserved}: {user}", fitting);
                        mainResult = false;
                        continue;
                    }
                    document.Delete(fitting.Id);
                    fittingRemoved = true;
                }
                else
                {
                    // Delete fittings that are not connected at both ends
                    if (fitting is FamilyInstance fi && fi.EndConnectorsMechanical() is var connectors && connectors != null && connectors.Count == 2 &&
                        (!connectors[0].IsConnected || !connectors[1].IsConnected))
                    {
                        // A fitting with only one joined end no longer connects anything, so it is
                        // removed unless another user holds it.
                        if (!document.PermissionToEditElement(fi.Id, out var user))
                        {
                            _reportService.AddMessage(ResultType.Error, $"{Localizations.Error_RiserFittingReserved}: {user}", fitting);
                            mainResult = false;
                            continue;
                        }
                        document.Delete(fi.Id);
                        fittingRemoved = true;
                    }
                }
            }
            
            // Deleting changes connectivity, so after a regenerate the fitting map is rebuilt for
            // all cached risers and replaces the caller's map through ref.
            if (fittingRemoved)
            {
                document.Regenerate();
                neighbourFittings = GetNeighbourFittingIds(document);
            }

            // True unless some fitting was reserved by another user.
            return mainResult;
        }

        /// <summary>
        /// Stretches updated risers to their storey span by moving free end connectors to the
        /// stored points.
        /// </summary>
        private void AdjustRiserEndpoints(Document document, Dictionary<ElementId, (XYZ topPoint, XYZ botPoint)> riserEndPoints)
        {
            foreach (var kvp in riserEndPoints)
            {
                MEPCurve curve = document.GetElement(kvp.Key) as MEPCurve;
                if (curve != null)
                {
                    // Sorted by Z, index 0 is the lower end and takes the first tuple value, index
                    // 1 the upper end and takes the second; CreateAndUpdateRisers stores the
                    // bottom point first. The curve must have two end connectors.
                    var connectors = curve.EndConnectorsMechanical().OrderBy(x => x.Origin.Z).ToList();
                    var top = kvp.Value.topPoint;
                    var bot = kvp.Value.botPoint;
                    // Connected ends are left where they are so existing joins stay; ends already
                    // within 0.0001 of the target are not moved.
                    if (!connectors[0].IsConnected && connectors[0].Origin.DistanceTo(top) > 0.0001)
                    {
                        connectors[0].Origin = top;
                    }
                    if (!connectors[1].IsConnected && connectors[1].Origin.DistanceTo(bot) > 0.0001)
                    {
                        connectors[1].Origin = bot;
                    }
                }
            }
        }

        /// <summary>
        /// Disconnect curve from the system network.
        /// </summary>
        /// <returns>Returns false if a neighbour element could not be edited</returns>
        private bool DisconnectRiserFromNetwork(Document document, MEPCurve mepCurve)
        {
            // Fills both caches on first use, as the other helpers do.
            if (_suppyRisers == null || _returnRisers == null)
            {
                GetExistingRisers(document, out _suppyRisers, out _returnRisers);
            }
            // One flat list of every cached riser element, supply and return, curves and fittings.
            List<ElementId> riserIds = [.. _suppyRisers.Values.SelectMany(x => x).Concat(_returnRisers.Values.SelectMany(x => x))];

            bool result = false;

            var connectors = mepCurve.ConnectorsMechanical();
            foreach (var connector in connectors)
            {
                if (!connector.IsConnected)
                {
                    continue;
                }

                var neighbourConnector = connector.NeighbourConnector();
                // Links to other cached riser elements are kept; only links to the rest of the
                // network are cut.
                if (neighbourConnector != null && !riserIds.Contains(neighbourConnector.Owner.Id))
                {
                    if (!document.PermissionToEditElement(neighbourConnector.Owner.Id, out var user))
                    {
                        _reportService.AddMessage(ResultType.Error, $"{Localizations.Error_RiserNeighbourReserved}: {user}", neighbourConnector.Owner);
                        // Stops at the first reserved neighbour; connections already cut before it
                        // stay cut.
                        return false;
                    }
                    connector.DisconnectFrom(neighbourConnector);
                    result = true;
                }
            }

            if (result)
            {
                // One warning per curve, however many connections were cut.
                _reportService.AddMessage(ResultType.Warning, Localizations.Error_RiserDisconnected, mepCurve);
            }

            // Returns true whether or not anything was cut.
            return true;
        }

        /// <summary>
        /// Update fittings that are connected to MEPCurve.
        /// </summary>
        private bool UpdateFittings(MEPCurve mepCurve, List<ElementId> fittingIds, McRiser riser, ElementId insuSerieId, double insuThickness, Dictionary<ElementId, McRiser> updatedElements)
        {
            // False when any fitting failed insulation or rotation; the remaining fittings are
            // still processed.
            bool mainResult = true;

            Document document = mepCurve.Document;
            foreach (var fittingId in fittingIds)
            {
                // Fittings already handled, for this riser or another, are skipped, so each is
                // insulated and rotated at most once.
                if (updatedElements.ContainsKey(fittingId))
                {
                    continue;
                }

                Element element = document.GetElement(fittingId);
                if (element == null)
                {
                    continue;
                }
                
                // Elements other than family instances are neither changed nor added to
                // updatedElements.
                if (element is FamilyInstance fi)
                {
                    if (!Insulate(document, fittingId, insuSerieId, insuThickness))
                    {
                        mainResult = false;
                        continue;
                    }

                    // Check rotation
                    XYZ pipeOrientation = mepCurve.Normal();
                    // Turns the fitting so its hand orientation matches the curve's normal,
                    // keeping it lined up after the riser was rotated.
                    if (!fi.Rotate(fi.HandOrientation, pipeOrientation))
                    {
                        _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserRotate, fi);
                        mainResult = false;
                        continue;
                    }

                    // Added only on success; unless a later step adds it, a failed fitting is not
                    // in updatedElements and is deleted with the obsolete elements.
                    updatedElements.Add(fittingId, riser);
                }
            }

            return mainResult;
        }

        /// <summary>
        /// Makes an element's insulation match the chosen series and thickness: it updates or
        /// deletes existing insulation, or creates new insulation for ducts and pipes.
        /// </summary>
        private bool Insulate(Document document, ElementId elemId, ElementId insuSerieId, double insuThickness)
        {
            Element element = document.GetElement(elemId);
            if (element == null)
            {
                // A missing element counts as a failure to the caller.
                return false;
            }

            // Check / change insulation
            try
            {
                var existingInsulation = InsulationLiningBase.GetInsulationIds(document, elemId);
                // Only the first insulation element is checked; with insuSerieId null it is
                // deleted, otherwise its type and thickness are changed in place.
                if (existingInsulation != null && existingInsulation.Count > 0)
                {
                    var insu = document.GetElement(existingInsulation.First()) as InsulationLiningBase;
                    if (insu != null)
                    {
                        // Reserved insulation only gives a warning and counts as success, so it
                        // does not mark the riser as failed.
                        if (!document.PermissionToEditElement(insu.Id, out var user))
                        {
                            _reportService.AddMessage(ResultType.Warning, $"{Localizations.Error_InsulationReserved}: {user}", insu);
                            return true;
                        }

                        if (insuSerieId == null)
                        {
                            document.Delete(insu.Id);
                        }
                        else
                        {
                            if (insu.GetTypeId() != insuSerieId)
                            {
                                insu.ChangeTypeId(insuSerieId);
                            }

                            // Exact comparison in internal feet: any difference, however small,
                            // writes the new thickness.
                            if (insu.Thickness != insuThickness)
                            {
                                insu.Thickness = insuThickness;
                            }
                        }
                    }
                }
                else if (insuSerieId != null)
                {
                    // Only ducts and pipes get new insulation; a fitting with none gets none here.
                    if (element is Duct)
                    {
                        DuctInsulation.Create(document, elemId, insuSerieId, insuThickness);
                    }
                    else if (element is Pipe)
                    {
                        PipeInsulation.Create(document, elemId, insuSerieId, insuThickness);
                    }
                }
            }
            catch (Exception)
            {
                // Any API exception is reported against the element and returns false; changes
                // made before it stay in the transaction.
                _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserInsulationFailed, element);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get all import made risers and the returns as dictionaries where key is riser torlenix id and value is list of mc element ids
        /// </summary>
        private void GetExistingRisers(Document document, out Dictionary<string, List<ElementId>> supplyRisers, out Dictionary<string, List<ElementId>> returnRisers)
        {
            // Fresh dictionaries each call; the caller decides whether to store them in the cache
            // fields.
            supplyRisers = [];
            returnRisers = [];

            // Both curves and fittings of the current discipline are scanned, so the cache also
            // holds riser fittings.
            List<Element> mepCurves = [];
            if (_disciplineId == DisciplineId.Ventilation)
            {
                mepCurves.AddRange([.. _revitMepCurveService.GetRevitDucts(document)]);
                mepCurves.AddRange([.. _revitMepCurveService.GetRevitDuctFittings(document)]);
            }
            else
            {
                mepCurves.AddRange([.. _revitMepCurveService.GetRevitPipes(document)]);
                mepCurves.AddRange([.. _revitMepCurveService.GetRevitPipeFittings(document)]);
            }

            foreach (var curve in mepCurves)
            {
                var storage = new MC3DataStorage(curve);
                // Only elements stamped with a riser id count; everything else in the model is
                // ignored.
                if (storage.IsEmpty || string.IsNullOrEmpty(storage.MC3Guid))
                {
                    continue;
                }

                MEPSystem system = null;
                if (curve is Duct)
                {
                    system = (curve as Duct).MEPSystem;
                }
                else if (curve is Pipe)
                {
                    system = (curve as Pipe).MEPSystem;
                }
                else if (curve is FamilyInstance)
                {
                    // A fitting takes the system of its first end connector; with no connectors or
                    // no system it is skipped.
                    system = (curve as FamilyInstance).EndConnectorsMechanical()?.FirstOrDefault()?.MEPSystem;
                }

                if (system == null)
                {
                    continue;
                }

                MEPSystemType systemType = document.GetElement(system.GetTypeId()) as MEPSystemType;
                if (systemType == null)
                {
                    continue;
                }

                // Supply air and supply hydronic fill one map, return air and return hydronic the
                // other; elements in any other classification are never matched, treated as riser
                // elements or deleted by this class.
                if (systemType.SystemClassification == MEPSystemClassification.SupplyAir || systemType.SystemClassification == MEPSystemClassification.SupplyHydronic)
                {
                    // One riser id collects several elements, e.g. a curve plus its fittings, all
                    // appended to the same list.
                    if (supplyRisers.ContainsKey(storage.MC3Guid))
                    {
                        supplyRisers[storage.MC3Guid].Add(curve.Id);
                    }
                    else
                    {
                        supplyRisers.Add(storage.MC3Guid, [curve.Id]);
                    }
                }
                else if (systemType.SystemClassification == MEPSystemClassification.ReturnAir || systemType.SystemClassification == MEPSystemClassification.ReturnHydronic)
                {
                    if (returnRisers.ContainsKey(storage.MC3Guid))
                    {
                        returnRisers[storage.MC3Guid].Add(curve.Id);
                    }
                    else
                    {
                        returnRisers.Add(storage.MC3Guid, [curve.Id]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns dictionary where key is riser element id and value fitting element ids that riser is connected to. 
        /// </summary>
        private Dictionary<ElementId, List<ElementId>> GetNeighbourFittingIds(Document document)
        {
            // Curves with no riser fittings get no entry, so a missing key means no fittings.
            Dictionary<ElementId, List<ElementId>> result = [];

            // Fills both caches on first use; after that the same lists are reused.
            if (_suppyRisers == null || _returnRisers == null)
            {
                GetExistingRisers(document, out _suppyRisers, out _returnRisers);
            }
            List<ElementId> riserIds = [.. _suppyRisers.Values.SelectMany(x => x).Concat(_returnRisers.Values.SelectMany(x => x))];

            // Only curves are scanned; cached fittings are reached through the curves they connect
            // to.
            var mepCurves = riserIds.Select(x => document.GetElement(x)).Where(x => x != null && x is MEPCurve).Cast<MEPCurve>().ToList();
            foreach (var curve in mepCurves)
            {
                List<ElementId> fittingIds = new List<ElementId>();
                var connectors = curve.EndConnectorsMechanical();
                foreach (var connector in connectors)
                {
                    // Free ends have no neighbour to inspect.
                    if (!connector.IsConnected)
                    {
                        continue;
                    }

                    var neigbour = connector.NeighbourElement();
                    if (neigbour == null)
                    {
                        continue;
                    }

                    // A family instance counts only if it also carries a riser id; any other
                    // connected family instance gives a warning that the riser is tied into the
                    // network. Connected curves are passed over without a message.
                    if (neigbour is FamilyInstance fi)
                    {
                        if (riserIds.Contains(fi.Id))
                        {
                            fittingIds.Add(fi.Id);

                            // For a pipe fitting whose family part type equals TransitionPartType,
                            // the riser-stamped family instances next to it join the list, so all
                            // pieces of that joint are kept with the curve.
                            if (fi.Category.BuiltInCategory == BuiltInCategory.OST_PipeFitting)
                            {
                                int shape = RevitParameterUtils.GetIntegerParameter(fi.Symbol.Family, BuiltInParameter.FAMILY_CONTENT_PART_TYPE, 0);
                                if (shape == TransitionPartType)
                                {
                                    var neighbours = fi.NeighbourElementsMechanical();
                                    foreach (var neighbour in neighbours)
                                    {
                                        if (neighbour is FamilyInstance && riserIds.Contains(neighbour.Id) && !fittingIds.Contains(neighbour.Id))
                                        {
                                            fittingIds.Add(neighbour.Id);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            _reportService.AddMessage(ResultType.Warning, Localizations.Message_RiserConnectedToNetwork, curve);
                        }
                    }
                }

                if (fittingIds.Count > 0)
                {
                    result.Add(curve.Id, fittingIds);
                }
            }

            return result;
        }

        private void ConnectOverlappingRisers(Document document, Dictionary<ElementId, McRiser> updatedElements, Transaction transaction)
        {
            // New fittings are gathered here and merged at the end, since updatedElements is being
            // enumerated and adding to it inside the loops would throw.
            Dictionary<ElementId, McRiser> insulatedFittings = [];
            Dictionary<string, ElementId> insulationSeriesNameToId;
            if (_disciplineId == DisciplineId.Ventilation)
            {
                // ToDictionary throws if two insulation types share a name; names are the keys
                // used to copy insulation onto new fittings.
                insulationSeriesNameToId = _revitMepCurveService.GetRevitDuctInsulationSeries(document).ToDictionary(x => x.Name, x => x.Id);
            }
            else
            {
                insulationSeriesNameToId = _revitMepCurveService.GetRevitPipeInsulationSeries(document).ToDictionary(x => x.Name, x => x.Id);
            }

            // Every ordered pair of distinct elements is tried; pairs whose first element is not a
            // curve are skipped, so n elements give up to n × (n − 1) checks.
            foreach (var curveSet in updatedElements)
            {
                foreach (ElementId riserId in updatedElements.Keys)
                {
                    if (curveSet.Key == riserId)
                    {
                        continue;
                    }

                    MEPCurve curve = document.GetElement(curveSet.Key) as MEPCurve;
                    Element riserElement = document.GetElement(riserId);
                    if (curve == null || riserElement == null)
                    {
                        continue;
                    }

                    ConnectorSet connectors = null;
                    if (riserElement is MEPCurve)
                    {
                        connectors = (riserElement as MEPCurve)?.ConnectorManager.Connectors;
                    }
                    else if (riserElement is FamilyInstance)
                    {
                        connectors = (riserElement as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
                    }
                    // Elements without connectors, such as fittings with no MEP model, cannot be
                    // joined.
                    if (connectors == null)
                    {
                        continue;
                    }

                    // No value means the two elements have no overlapping connectors, so there is
                    // nothing to join.
                    var result = curve.ConnectorManager.Connectors.OverlappingConnectors(connectors);
                    if (!result.HasValue)
                    {
                        continue;
                    }

                    string user = string.Empty;
                    // Reservation is only reported here; the connection is still attempted
                    // afterwards.
                    if (!document.PermissionToEditElement(curve.Id, out user))
                    {
                        _reportService.AddMessage(ResultType.Error, $"{Localizations.Error_ConnectRiserReserved}: {user}", curve);
                    }
                    if (!document.PermissionToEditElement(riserElement.Id, out user))
                    {
                        _reportService.AddMessage(ResultType.Error, $"{Localizations.Error_ConnectRiserReserved}: {user}", riserElement);
                    }

                    // Only a pair where both connectors are free is joined; Item1 free with Item2
                    // taken is reported, and a pair whose Item1 is already connected is left as it
                    // is.
                    if (!result.Value.Item1.IsConnected && result.Value.Item2.IsConnected)
                    {
                        _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserNotConnected, curve);
                        continue;
                    }
                    
                    if (!result.Value.Item1.IsConnected && !result.Value.Item2.IsConnected)
                    {
                        // A fitting already sits at the joint, so its connector is joined to the
                        // curve's directly without a new fitting.
                        if (riserElement is FamilyInstance)
                        {
                            try
                            {
                                // Try to connect directly
                                result.Value.Item1.ConnectTo(result.Value.Item2);
                            }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                            {
                                _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserNotConnected, curve);
                            }
                        }
                        else if (riserElement is MEPCurve)
                        {
                            // Create union or transition fitting
                            if (result.Value.Item1.SizeEquals(result.Value.Item2))
                            {
                                // Equal sizes get a union fitting, different sizes a transition
                                // fitting; a creation failure is reported and the loop goes on.
                                try
                                {
                                    document.Create.NewUnionFitting(result.Value.Item1, result.Value.Item2);
                                }
                                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                                {
                                    _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserUnionFailed, curve);
                                }
                            }
                            else
                            {
                                try
                                {
                                    document.Create.NewTransitionFitting(result.Value.Item1, result.Value.Item2);
                                }
                                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                                {
                                    _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserTransitionFailed, curve);
                                }
                            }

                            // Commit regenerates the document and processes failures, after which
                            // the new fitting's connections can be read; this runs even when
                            // creation failed, and the outer group still merges every commit into
                            // one undo step.
                            transaction.Commit();
                            transaction.Start();

                            // Check fitting insulation
                            var fittingElement = result.Value.Item1.NeighbourElement();
                            // The element now attached to Item1 is taken as the newly created
                            // fitting.
                            if (fittingElement != null && fittingElement is FamilyInstance familyInstance)
                            {
                                List<FamilyInstance> fittingInstances = [familyInstance];

                                if (familyInstance.Category.BuiltInCategory == BuiltInCategory.OST_PipeFitting)
                                {
                                    int shape = RevitParameterUtils.GetIntegerParameter(familyInstance.Symbol.Family, BuiltInParameter.FAMILY_CONTENT_PART_TYPE, 0);
                                    if (shape == TransitionPartType)
                                    {
                                        // Transition - get other family instance
                                        var otherFittingElement = result.Value.Item2.NeighbourElement();
                                        // At a transition, the instance on the other connector and
                                        // the remaining neighbours of the first fitting are
                                        // included too, so every piece gets the riser id and
                                        // insulation.
                                        if (otherFittingElement != null && otherFittingElement is FamilyInstance otherFamilyInstance)
                                        {
                                            fittingInstances.Add(otherFamilyInstance);

                                            var neighbours = familyInstance.NeighbourElementsMechanical();
                                            foreach (var neighbour in neighbours)
                                            {
                                                if (neighbour is FamilyInstance ni && ni.Id != otherFamilyInstance.Id)
                                                {
                                                    fittingInstances.Add(ni);
                                                }
                                            }
                                        }
                                    }
                                }

                                foreach (var instance in fittingInstances)
                                {
                                    // Each fitting is recorded so it joins updatedElements and is
                                    // not deleted as obsolete.
                                    insulatedFittings.Add(instance.Id, curveSet.Value);

                                    // Stamps the same riser id as the curve so later imports find
                                    // the fitting in the cache.
                                    var fiStorage = new MC3DataStorage(instance);
                                    fiStorage.MC3Guid = curveSet.Value.EntityId;
                                    fiStorage.SaveSettings();

                                    // Insulation is added only when the fitting has none: it
                                    // copies the curve's insulation type, found by name, and the
                                    // curve's thickness value.
                                    string insulationSeries = RevitParameterUtils.GetStringParameter(instance, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, string.Empty);
                                    if (string.IsNullOrEmpty(insulationSeries))
                                    {
                                        insulationSeries = RevitParameterUtils.GetStringParameter(curve, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, string.Empty);
                                        double insulationThicknessMM = RevitParameterUtils.GetDoubleParameter(curve, BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS, 0.0);
                                        
                                        if (!string.IsNullOrEmpty(insulationSeries) && insulationSeriesNameToId.TryGetValue(insulationSeries, out var insuSeriesId))
                                        {
                                            try
                                            {
                                                if (instance.Category.BuiltInCategory == BuiltInCategory.OST_DuctFitting)
                                                {
                                                    DuctInsulation.Create(document, instance.Id, insuSeriesId, insulationThicknessMM);
                                                }
                                                else
                                                {
                                                    PipeInsulation.Create(document, instance.Id, insuSeriesId, insulationThicknessMM);
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                // A failed insulation is reported but does not stop
                                                // the remaining fittings.
                                                _reportService.AddMessage(ResultType.Error, Localizations.Error_RiserFittingInsulationFailed, instance);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Merged after the loops end; fittings already listed keep their existing riser.
            foreach (var fitting in insulatedFittings)
            {
                if (!updatedElements.ContainsKey(fitting.Key))
                {
                    updatedElements.Add(fitting.Key, fitting.Value);
                }
            }
        }

        /// <summary>
        /// Deletes every cached riser element, curve or fitting, that this run did not keep, e.g.
        /// risers no longer in the design model or services that failed before their id was
        /// stamped.
        /// </summary>
        private void DeleteObsoleteElements(Document document, Dictionary<ElementId, McRiser> updatedElement)
        {
            // Fills both caches on first use, as the other helpers do.
            if (_suppyRisers == null || _returnRisers == null)
            {
                GetExistingRisers(document, out _suppyRisers, out _returnRisers);
            }
            // The cache was built before this run's changes, so elements created now are never
            // candidates for deletion.
            List<ElementId> riserIds = [.. _suppyRisers.Values.SelectMany(x => x).Concat(_returnRisers.Values.SelectMany(x => x))];

            foreach (var id in riserIds)
            {
                if (!updatedElement.ContainsKey(id))
                {
                    // Ids of elements already deleted, for example fittings removed earlier in the
                    // run, return null and are skipped.
                    Element riser = document.GetElement(id);
                    if (riser != null)
                    {
                        if (!document.PermissionToEditElement(id, out var user))
                        {
                            // A reserved element is reported once, even if another step already
                            // added a message for it, and it stays in the model.
                            if (!_reportService.ContainsReference(riser))
                            {
                                _reportService.AddMessage(ResultType.Error, $"{Localizations.Error_ObsoleteRiserReserved}: {user}", riser);
                            }
                            continue;
                        }
                        // Deleting a curve also removes elements that Revit deletes along with it,
                        // such as its insulation.
                        document.Delete(riser.Id);
                    }
                }
            }
        }
        #endregion
    }
}
