/*
 * Imports vertical risers or cable trays from the server's design model into the Revit document as
 * one undoable step. The design model and revision are resolved from project info, the server data
 * is fetched, and a window lets the user map server series and systems to Revit types. Then,
 * inside one transaction group, previously imported elements are cut off from their neighbours,
 * curves are moved or created at the imported positions, overlapping ends are joined with fittings
 * and leftover imported elements are deleted. Each element written gets its server entity id
 * stored through MC3DataStorage and is recorded in an element-id-to-entity-id dictionary, which
 * drives the later connection steps and decides which elements are kept. For ventilation,
 * horizontal stub branches from service areas are also built and joined to the risers with tee or
 * tap fittings. Lookups of existing elements are cached in instance fields that are filled on
 * first use and then reused.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Extensions.MEP;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.MEP;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.UI.Views;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.Comparers;
using BrivoLin.ViewModels;
using BrivoLin.Views.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Element = Autodesk.Revit.DB.Element;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;
using TORLENIX.RevitConnector.Enums;

namespace TORLENIX.RevitConnector.Services.Import;

/// <summary>
/// Holds the state of an import in instance fields: GetDesignModel sets the project info and
/// discipline, and most private helpers then branch on _disciplineId to choose ducts, pipes or
/// cable trays. The existing-element caches are built lazily and are shared between the lookup,
/// creation and deletion steps, so the order of calls in ImportRisers and ImportCableTrays matters.
/// </summary>
public class ImportRisersService : IImportRisersService
{
    /// <summary>
    /// Created once per process and passed as the configuration id for both the riser window and
    /// the cable tray window, so both windows share one id.
    /// </summary>
    private static string vmId = Guid.NewGuid().ToString();
    private readonly IRevitProject _revitProject;
    private readonly IMC3ApiService _MC3Service;
    private readonly ILevelService _levelService;
    private readonly IRevitMepCurveService _revitMepCurveService;
    private readonly IRevitSystemService _revitSystemService;
    private readonly IDesignModelOptionService _designModelOptionService;
    private readonly IReportService _reportService;
    /// <summary>
    /// Loaded by GetDesignModel and written back by SaveRiserUISettings and
    /// SaveCableTrayUISettings. GetDesignModel must run first, or the window builders and the save
    /// methods dereference null.
    /// </summary>
    private RevitProjectInfo _revitProjectInfo;
    /// <summary>
    /// Set at the start of GetDesignModel. Ventilation selects ducts, Piping selects pipes and
    /// Electrical selects cable trays in creation, lookup and insulation.
    /// </summary>
    private DisciplineId _disciplineId;
    /// <summary>
    /// Maps a stored TORLENIX guid to the ids of ducts, pipes or fittings whose system classification is
    /// supply air or supply hydronic. It stays null until GetExistingRisers fills it, and it is
    /// then reused for matching and for the obsolete-element sweep.
    /// </summary>
    private Dictionary<string, List<ElementId>> _supplyRisers;
    /// <summary>
    /// Same as the supply map, but for the return air and return hydronic classifications. Elements
    /// of any other classification are in neither map.
    /// </summary>
    private Dictionary<string, List<ElementId>> _returnRisers;
    /// <summary>
    /// Maps an TORLENIX guid to the ids of cable trays and cable tray fittings that carry that guid. It
    /// is filled by GetExistingCableTrays and read by GetExistingCableTray and GetExistingIds.
    /// </summary>
    private Dictionary<string, List<ElementId>> _cableTrays;
    /// <summary>
    /// Lookup of previously imported ducts or pipes by entity id, used for stub branch segments. It
    /// is built on the first call of GetExistingMepCurve and kept current by
    /// CreateAndUpdateMepCurve, so a curve created earlier in the run is found again by its entity
    /// id.
    /// </summary>
    private Dictionary<string, MEPCurve> _mepCurvesByEntityId;
    /// <summary>
    /// Built in ImportCableTrays from the server series that have a non-empty EntityId. A tray
    /// segment's SeriesId is resolved through it to the name that the user mapped in the window.
    /// </summary>
    private Dictionary<string, string> _cableTraySeriesById; // Key is ID & Value is name

    /// <summary>
    /// Only stores the injected services. All per-import state is set later by GetDesignModel and
    /// the import methods.
    /// </summary>
    public ImportRisersService(IRevitProject revitProject, IMC3ApiService MC3Service, ILevelService levelService,
        IRevitMepCurveService revitMepCurveService, IRevitSystemService revitSystemService,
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

    /// <summary>
    /// Imports risers from the server.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="disciplineId"></param>
    /// <returns></returns>
    public bool ImportRisers(Document document, DisciplineId disciplineId)
    {
        // Abort process in there is no selected design model or selected storeys
        if (!GetDesignModel(document, disciplineId, out string designModelId, out int? revisionNumber))
        {
            // GetDesignModel has already reported the reason, or the user cancelled the revision
            // choice, so the import simply stops here before any window is shown or any
            // transaction is started.
            return false;
        }

        // Get TORLENIX risers from the server
        OperationResult result = new OperationResult();
        // A failed request or an empty riser list ends the import. The localized error is reported
        // together with whatever messages the server call put into result.
        if (!_MC3Service.GetRisers(designModelId, revisionNumber, out List<TORLENIX.QuariLia.ApiClient.Model.MEP.McRiser> mcRisers, result) || mcRisers?.Count == 0)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_NoRisers);
            _reportService.Append(result);
            return false;
        }

        // Show riser settings window
        var risersWindow = new ImportRisersWindow();
        // The window rows are built from the fetched risers, and the choices saved earlier in
        // project info come preselected.
        ImportRisersWindowVM viewModel = GetRisersWindowVM(document, mcRisers);
        WindowConfiguration configuration = WindowConfiguration.Create(viewModel, vmId, WindowConfigurationFLags.OnlyDirectChildWindowsAreSaved);
        // A false result means the dialog was not confirmed. The import then ends without any
        // transaction, so the document is left untouched.
        bool showWindowResult = WindowManager.Instance.ShowWindow(risersWindow, configuration);
        if (!showWindowResult)
        {
            return false;
        }

        // All changes run inside this group, and Assimilate at the end turns them into a single
        // undo entry. An early return disposes the started transaction and the group without
        // committing them, and Revit then rolls both back, so a failed step leaves the model as it
        // was.
        using (TransactionGroup transactionGroup = new TransactionGroup(document,
                   Resources.Localizations.Transaction_ImportRisers))
        {
            transactionGroup.Start();

            // One transaction holds creation, connection and deletion. ConnectOverlappingRisers
            // commits and restarts this same transaction between fittings, so it is passed down
            // while it is running.
            using (Transaction firstTransaction = new Transaction(document, "Create risers"))
            {
                firstTransaction.Start();

                // Check if some existing elements need to be deleted or updated and disconnect existing risers
                List<Element> existingElements = new List<Element>();
                // Ventilation gathers ducts and duct fittings, and every other discipline reaching
                // this method gathers pipes and pipe fittings, the same split that
                // GetExistingRisers uses.
                if (_disciplineId == DisciplineId.Ventilation)
                {
                    existingElements.AddRange(_revitMepCurveService.GetRevitDucts(document).Cast<Element>());
                    existingElements.AddRange(_revitMepCurveService.GetRevitDuctFittings(document).Cast<Element>());
                }
                else
                {
                    existingElements.AddRange(_revitMepCurveService.GetRevitPipes(document).Cast<Element>());
                    existingElements.AddRange(_revitMepCurveService.GetRevitPipeFittings(document).Cast<Element>());
                }

                // Only elements with TORLENIX data and a non-empty guid count as earlier imports. Plain
                // Revit elements are not handed to PrepareExistingNetwork.
                existingElements = existingElements.Where(x =>
                {
                    var dataStorage = new MC3DataStorage(x);
                    return !dataStorage.IsEmpty && !string.IsNullOrEmpty(dataStorage.MC3Guid);
                }).ToList();

                // Cutting the links to outside elements and deleting the old fittings frees the
                // old curve ends, so they can be moved and joined again. Regenerate makes the
                // deletions visible to the connector and geometry queries that follow.
                PrepareExistingNetwork(document, existingElements);
                document.Regenerate();

                //Create new risers
                if (!CreateAndUpdateRisers(document, mcRisers, viewModel, firstTransaction,
                        out Dictionary<ElementId, string> updatedRisers))
                {
                    // CreateAndUpdateRisers returns false when any single service failed, so one
                    // bad riser rolls back the whole import through the disposed transaction and
                    // group, after all problems have been reported.
                    return false;
                }

                //Create new horizontal stub branches for ventilation
                if (_disciplineId == DisciplineId.Ventilation)
                {
                    // Stub branches are built only after the risers exist, because they are joined
                    // to the riser curves recorded in updatedRisers.
                    if (!CreateAndUpdateHorizontalBranches(document, designModelId, revisionNumber, mcRisers, viewModel,
                            firstTransaction, out Dictionary<ElementId, string> updatedStubBranches))
                    {
                        return false;
                    }

                    // Regenerating gives the new branch ducts their geometry and connectors before
                    // ConnectBranchesToRisers tests them against riser solids.
                    document.Regenerate();

                    // Joins each branch duct to the riser it crosses. Any failed junction makes
                    // the result false and rolls back the import.
                    if (!ConnectBranchesToRisers(document, mcRisers, updatedRisers, updatedStubBranches))
                    {
                        return false;
                    }

                    // Branch elements are merged into the riser dictionary so that the deletion
                    // sweep treats them as kept. An id that is already present keeps its existing
                    // riser entity id.
                    foreach (var stubBranch in updatedStubBranches)
                    {
                        if (!updatedRisers.ContainsKey(stubBranch.Key))
                        {
                            updatedRisers.Add(stubBranch.Key, stubBranch.Value);
                        }
                    }
                }

                //Delete old elements
                if (updatedRisers != null)
                {
                    // Deletes earlier riser elements whose ids were not updated in this run. The
                    // false flag selects the supply and return caches rather than the cable tray
                    // cache.
                    DeleteObsoleteElements(document, updatedRisers, false);
                }

                // The transaction is committed before the settings are saved, so the saved choices
                // are not written unless the import succeeded.
                firstTransaction.Commit();
            }

            // Save selected settings in window
            SaveRiserUISettings(document, viewModel);

            // Assimilate merges the committed transactions of the group into one undo entry named
            // after the localized import string.
            transactionGroup.Assimilate();
        }

        return true;
    }

    /// <summary>
    /// Imports cable trys from the server.
    /// </summary>
    /// <param name="document"></param>
    /// <returns></returns>
    public bool ImportCableTrays(Document document)
    {
        // Abort process in there is no selected design model or selected storeys
        if (!GetDesignModel(document, DisciplineId.Electrical, out string designModelId, out int? revisionNumber))
        {
            return false;
        }

        // Get cable tray series from the server
        OperationResult result = new OperationResult();
        // The series are fetched before the segments, because segments refer to a series only by
        // id, and the window needs names to show.
        if (!_MC3Service.GetCableTraySeries(designModelId, revisionNumber, out List<McCableTraySeries> mcCableTraySeries, result) || mcCableTraySeries?.Count == 0)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_NoRisers);
            _reportService.Append(result);
            return false;
        }
        // Series without an EntityId are dropped, and a duplicate id would make ToDictionary
        // throw. For example, a series with EntityId "s1" and name "A" becomes the entry s1 → A.
        _cableTraySeriesById = mcCableTraySeries.Where(x => !string.IsNullOrEmpty(x.EntityId)).ToDictionary(x => x.EntityId, x => x.EntityName);

        // Get TORLENIX cable trays from the server
        if (!_MC3Service.GetCableTraySegments(designModelId, revisionNumber, out List<McCableTraySegment> mcCableTrays, result) || mcCableTrays?.Count == 0)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_NoRisers);
            _reportService.Append(result);
            return false;
        }

        // Show cable tray settings window
        var cableTraysWindow = new ImportCableTraysWindow();
        // The window lists series names, and the id-to-name map stays in the field for resolving
        // segments later.
        ImportCableTraysWindowVM viewModel = GetCableTrayWindowVM(document, _cableTraySeriesById);
        WindowConfiguration configuration = WindowConfiguration.Create(viewModel, vmId, WindowConfigurationFLags.OnlyDirectChildWindowsAreSaved);
        bool showWindowResult = WindowManager.Instance.ShowWindow(cableTraysWindow, configuration);
        if (!showWindowResult)
        {
            return false;
        }

        // Same rollback structure as the riser import: an early return disposes the uncommitted
        // transaction and the group.
        using (TransactionGroup transactionGroup = new TransactionGroup(document,
                   Resources.Localizations.Transaction_ImportCableTrays))
        {
            transactionGroup.Start();

            using (Transaction firstTransaction = new Transaction(document, "Create cable trays"))
            {
                firstTransaction.Start();

                // Check if some existing elements need to be deleted or updated and disconnect existing risers
                List<Element> existingElements = new List<Element>();
                // Cable trays and their fittings are gathered, whatever discipline a previous call
                // left in _disciplineId; GetDesignModel has already set it to Electrical.
                existingElements.AddRange(_revitMepCurveService.GetRevitCableTrays(document).Cast<Element>());
                existingElements.AddRange(_revitMepCurveService.GetRevitCableTrayFittings(document).Cast<Element>());

                existingElements = existingElements.Where(x =>
                {
                    var dataStorage = new MC3DataStorage(x);
                    return !dataStorage.IsEmpty && !string.IsNullOrEmpty(dataStorage.MC3Guid);
                }).ToList();

                // Frees the old tray ends in the same way as for risers, before any tray is moved
                // or created.
                PrepareExistingNetwork(document, existingElements);
                document.Regenerate();

                //Create new cable trays
                if (!CreateAndUpdateCableTrays(document, mcCableTrays, viewModel, firstTransaction,
                        out Dictionary<ElementId, string> updatedCableTrays))
                {
                    // One failed tray rolls back every tray change in this run.
                    return false;
                }

                //Delete old elements
                if (updatedCableTrays != null)
                {
                    // The true flag makes GetExistingIds read the cable tray cache.
                    DeleteObsoleteElements(document, updatedCableTrays, true);
                }

                firstTransaction.Commit();
            }

            // Save selected settings in window
            SaveCableTrayUISettings(document, viewModel);

            transactionGroup.Assimilate();
        }

        return true;
    }

    /// <summary>
    /// Gets and save the design model from selected project info design model.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="disciplineId"></param>
    /// <param name="designModelId"></param>
    /// <param name="revisionNumber"></param>
    /// <returns></returns>
    private bool GetDesignModel(Document document, DisciplineId disciplineId, out string designModelId, out int? revisionNumber)
    {
        // Both out values are cleared first, so every false return leaves them null.
        designModelId = null;
        revisionNumber = null;

        // The project info is kept in a field, and the save methods later write this same object
        // back with the new selections.
        _revitProjectInfo = _revitProject.GetProjectInfo(document);
        if (_revitProjectInfo == null)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_MissingProjectInfo);
            return false;
        }

        // The discipline is stored before any check that can fail, because every later helper
        // branches on it.
        _disciplineId = disciplineId;
        // Picks the design model id saved for the discipline. For example, Piping reads
        // PipeDesignModelId, and any other value gives null, which is reported as no design model
        // selected.
        designModelId = disciplineId switch
        {
            DisciplineId.Ventilation => _revitProjectInfo.VentDesignModelId,
            DisciplineId.Piping => _revitProjectInfo.PipeDesignModelId,
            DisciplineId.Electrical => _revitProjectInfo.ElectricalDesignModelId,
            _ => null
        };

        if (string.IsNullOrEmpty(designModelId))
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_DesignModelNotSelected);
            return false;
        }

        // Select revision
        OperationResult result = new OperationResult();
        // Asks the user for a revision of the chosen design model. A null answer is taken as
        // cancel, and the import ends without a message.
        revisionNumber = _designModelOptionService.ShowRevisionSelection(designModelId, true);
        if (revisionNumber == null)
        {
            //Cancel click
            return false;
        }

        // Get building storeys from design model
        if (!_MC3Service.GetStoreysFromDesignModel(designModelId, out List<McBuildingStorey> mcStoreys, revisionNumber, result) || mcStoreys?.Count == 0)
        {
            // A failed or empty storey query ends the import, since every element is placed
            // relative to a design model storey.
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_NoStoreys);
            _reportService.Append(result);
            return false;
        }

        // The storeys are wrapped only for the level name check; the three extra arguments are
        // left null.
        List<BuildingStoreyData> storeys = mcStoreys.Select(x =>
            new BuildingStoreyData(x, null, null, null)).ToList();

        // Validate Revit level names match design model
        if (!_levelService.ValidateDesignModelStories(document, storeys))
        {
            // ValidateDesignModelStories handles its own reporting, and here only the import is
            // stopped.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Saves selected typeIds and series tags to project info parameter in UI and name in Revit.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="vm"></param>
    private void SaveRiserUISettings(Document document, ImportRisersWindowVM vm)
    {
        // Selections are stored by UniqueId, so they outlive ElementId changes. An id that no
        // longer resolves stores an empty string, and the window then preselects nothing for that
        // entry.
        if (_disciplineId == DisciplineId.Ventilation)
        {
            // The indexers need the view model to hold both ventilation service keys, the same
            // tags given to the system combos in GetRisersWindowVM. A missing key throws
            // KeyNotFoundException.
            _revitProjectInfo.DuctSystems = new Dictionary<string, string>()
            {
                {"Supply", document.GetElement(vm.SelectedSystemTypeIds["HVAC_V_SA"])?.UniqueId ?? string.Empty },
                {"Return", document.GetElement(vm.SelectedSystemTypeIds["HVAC_V_EA"])?.UniqueId ?? string.Empty }
            };

            // Keyed by the TORLENIX series name, so GetRisersWindowVM can look up the saved choice for
            // the same series next time.
            _revitProjectInfo.CircDuctTypes = vm.SelectedCircTypeIds.ToDictionary(x => x.Key, x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);
            _revitProjectInfo.RectDuctTypes = vm.SelectedRectTypeIds.ToDictionary(x => x.Key, x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);
            _revitProjectInfo.DuctInsulationTypes = vm.SelectedInsulationTypeIds.ToDictionary(x => x.Key, x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);
        }
        else if (_disciplineId == DisciplineId.Piping)
        {
            // The four hydronic service tags must all be present in SelectedSystemTypeIds, for the
            // same reason as the ventilation keys.
            _revitProjectInfo.PipeSystems = new Dictionary<string, string>()
            {
                {"HeatingSupply", document.GetElement(vm.SelectedSystemTypeIds["HVAC_HS"])?.UniqueId ?? string.Empty },
                {"HeatingReturn", document.GetElement(vm.SelectedSystemTypeIds["HVAC_HR"])?.UniqueId ?? string.Empty },
                {"CoolingSupply", document.GetElement(vm.SelectedSystemTypeIds["HVAC_CS"])?.UniqueId ?? string.Empty },
                {"CoolingReturn", document.GetElement(vm.SelectedSystemTypeIds["HVAC_CR"])?.UniqueId ?? string.Empty }
            };

            // Piping uses only the round type map, because pipes have no rectangular series.
            _revitProjectInfo.PipeTypes = vm.SelectedCircTypeIds.ToDictionary(x => x.Key, x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);
            _revitProjectInfo.PipeInsulationTypes = vm.SelectedInsulationTypeIds.ToDictionary(x => x.Key, x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);
        }

        // Writes back the whole project info object, including the design model ids read in
        // GetDesignModel.
        _revitProject.SetProjectInfo(_revitProjectInfo, document);
    }

    /// <summary>
    /// Saves selected typeIds and series tags to project info parameter in UI and name in Revit.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="vm"></param>
    private void SaveCableTrayUISettings(Document document, ImportCableTraysWindowVM vm)
    {
        // Keyed by series name, as listed in the window, and read again by GetCableTrayWindowVM
        // for preselection.
        _revitProjectInfo.CableTrayTypes = vm.SelectedCableTraySeriesIds.ToDictionary(x => x.Key, x => document.GetElement(x.Value)?.UniqueId ?? string.Empty);

        _revitProject.SetProjectInfo(_revitProjectInfo, document);
    }

    #region Risers

    /// <summary>
    /// Creates ImportRisersWindowsVM for view. Includes data for all risers.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="mcRisers"></param>
    /// <returns></returns>
    private ImportRisersWindowVM GetRisersWindowVM(Document document, List<TORLENIX.QuariLia.ApiClient.Model.MEP.McRiser> mcRisers)
    {
        // One combo per service for system types, plus the distinct series and insulation names
        // collected from all risers.
        List<HeaderAndComboVM> systems = new List<HeaderAndComboVM>();
        List<string> mcSeries = new List<string>();
        List<string> mcInsuSeries = new List<string>();

        #region System types

        if (_disciplineId == DisciplineId.Ventilation)
        {
            // TryGetValue leaves the selection null when nothing was saved, so
            // UniqueId.Equals(null) is false and no item starts selected.
            _revitProjectInfo.DuctSystems.TryGetValue("Supply", out var selectedSupplySystem);
            _revitProjectInfo.DuctSystems.TryGetValue("Return", out var selectedReturnSystem);
            _revitSystemService.GetRevitDuctSystemTypes(document, out List<MEPSystemType> supplySystems, out List<MEPSystemType> exhaustSystems);

            // Each combo item pairs the Revit type name with its numeric element id, and Sort uses
            // SimpleItemVM's own ordering.
            var supplyItems = supplySystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedSupplySystem) }).ToList();
            supplyItems.Sort();

            var exhaustItems = exhaustSystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedReturnSystem) }).ToList();
            exhaustItems.Sort();

            // The tag strings are the keys that SaveRiserUISettings reads, and
            // CreateAndUpdateRisers looks up the chosen system with service.ServiceId, so they
            // must equal the server service ids.
            systems.Add(new HeaderAndComboVM(Resources.Localizations.Dialog_Supply, supplyItems, null, "HVAC_V_SA"));
            systems.Add(new HeaderAndComboVM(Resources.Localizations.Dialog_Return, exhaustItems, null, "HVAC_V_EA"));

            // Get unique series names from all risers
            mcSeries = mcRisers.Where(x => x.Services != null).SelectMany(x => x.Services.Select(y =>
            {
                // A service without the property yields null, and the Where removes it, so a riser
                // whose services lack series names adds no rows.
                if (y.TryGetServicePropertyValue("ductSeriesName", out string seriesName))
                {
                    return seriesName;
                }

                // Distinct runs over the names of all risers, so services naming "A", "A" and "B"
                // give exactly two rows.
                return null;
            }).Where(seriesName => !string.IsNullOrEmpty(seriesName))).Distinct().Cast<string>().ToList();
        }
        else
        {
            _revitProjectInfo.PipeSystems.TryGetValue("HeatingSupply", out var selectedHSSystem);
            _revitProjectInfo.PipeSystems.TryGetValue("HeatingReturn", out var selectedHRSystem);
            _revitProjectInfo.PipeSystems.TryGetValue("CoolingSupply", out var selectedCSSystem);
            _revitProjectInfo.PipeSystems.TryGetValue("CoolingReturn", out var selectedCRSystem);
            // Splits the hydronic system types into two lists, which back the four heating and
            // cooling combos below.
            _revitSystemService.GetRevitHydronicSystemTypes(document, out List<MEPSystemType> hsSystems, out List<MEPSystemType> hrSystems);

            var hsItems = hsSystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedHSSystem) }).ToList();
            hsItems.Sort();

            var hrItems = hrSystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedHRSystem) }).ToList();
            hrItems.Sort();

            var csItems = hsSystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedCSSystem) }).ToList();
            csItems.Sort();

            var crItems = hrSystems.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedCRSystem) }).ToList();
            crItems.Sort();

            // The order here sets the order in which the services appear in the window.
            systems.Add(new HeaderAndComboVM(Resources.Localizations.Dialog_HeatingSupply, hsItems, null, "HVAC_HS"));
            systems.Add(new HeaderAndComboVM(Resources.Localizations.Dialog_HeatingReturn, hrItems, null, "HVAC_HR"));
            systems.Add(new HeaderAndComboVM(Resources.Localizations.Dialog_CoolingSupply, csItems, null, "HVAC_CS"));
            systems.Add(new HeaderAndComboVM(Resources.Localizations.Dialog_CoolingReturn, crItems, null, "HVAC_CR"));

            // Get unique series names from all risers
            mcSeries = mcRisers.Where(x => x.Services != null).SelectMany(x => x.Services.Select(y =>
            {
                // The piping series come from the pipeSeriesName property instead of
                // ductSeriesName.
                if (y.TryGetServicePropertyValue("pipeSeriesName", out string seriesName))
                {
                    return seriesName;
                }

                return null;
            }).Where(seriesName => !string.IsNullOrEmpty(seriesName))).Distinct().Cast<string>().ToList();
        }

        // Sorting with NaturalStringComparer gives the rows a stable order whatever order the
        // server used.
        mcSeries.Sort(new NaturalStringComparer());

        #endregion

        #region Series

        // revitRectSeries stays null for piping, and that null later suppresses the rectangular
        // combos.
        List<MepCurveSerieData> revitCircSeries = null;
        List<MepCurveSerieData> revitRectSeries = null;
        Dictionary<string, string> savedRoundTypesBySeries = null;

        if (_disciplineId == DisciplineId.Ventilation)
        {
            // Ventilation gets separate round and rectangular duct series, matched later by
            // service.Size.IsRound.
            _revitMepCurveService.GetRevitDuctSeries(document, out revitCircSeries, out revitRectSeries);
            savedRoundTypesBySeries = _revitProjectInfo.CircDuctTypes;
        }
        else
        {
            // Only round pipe series exist, so the rectangular list is not filled.
            _revitMepCurveService.GetRevitPipeSeries(document, out revitCircSeries);
            savedRoundTypesBySeries = _revitProjectInfo.PipeTypes;
        }

        List<HeaderAndComboVM> seriesCombos = new List<HeaderAndComboVM>();

        // One row per server series name, each with its own preselected round type and, for ducts,
        // a rectangular type.
        foreach (string seriesName in mcSeries)
        {
            string selectedCircType = string.Empty;
            // When no saved mapping exists, TryGetValue sets selectedCircType to null, so no round
            // item is preselected.
            savedRoundTypesBySeries.TryGetValue(seriesName, out selectedCircType);

            var circTypeItems = revitCircSeries.Select(x => new SimpleItemVM(x.Name, x.Id) { IsSelected = x.UniqueId.Equals(selectedCircType) }).ToList();
            circTypeItems.Sort();

            List<SimpleItemVM> rectTypeItems = null;

            // Piping leaves rectTypeItems null, and the row then carries only the round combo.
            if (revitRectSeries != null)
            {
                string selectedRectType = string.Empty;
                _revitProjectInfo.RectDuctTypes.TryGetValue(seriesName, out selectedRectType);
                rectTypeItems = revitRectSeries.Select(x => new SimpleItemVM(x.Name, x.Id) { IsSelected = x.UniqueId.Equals(selectedRectType) }).ToList();
                rectTypeItems.Sort();
            }

            // The header is the server series name, which is also the key the selection
            // dictionaries are read with.
            seriesCombos.Add(new HeaderAndComboVM(seriesName, circTypeItems, rectTypeItems));
        }

        #endregion

        #region Insulation series

        // Collects the distinct insulation series names from all riser services, in the same way
        // as the series names above.
        mcInsuSeries = mcRisers.Where(x => x.Services != null).SelectMany(x => x.Services.Select(y =>
        {
            if (y.TryGetServicePropertyValue("insuSeriesName", out string seriesName))
            {
                return seriesName;
            }

            return null;
        }).Where(seriesName => !string.IsNullOrEmpty(seriesName))).Distinct().Cast<string>().ToList();
        mcInsuSeries.Sort(new NaturalStringComparer());

        List<ElementType> insuSeries = null;
        Dictionary<string, string> savedInsulationTypesBySeries = null;

        if (_disciplineId == DisciplineId.Ventilation)
        {
            // The Revit insulation types of the matching discipline fill every insulation combo.
            insuSeries = _revitMepCurveService.GetRevitDuctInsulationSeries(document).Cast<ElementType>().ToList();
            savedInsulationTypesBySeries = _revitProjectInfo.DuctInsulationTypes;
        }
        else
        {
            insuSeries = _revitMepCurveService.GetRevitPipeInsulationSeries(document).Cast<ElementType>().ToList();
            savedInsulationTypesBySeries = _revitProjectInfo.PipeInsulationTypes;
        }

        List<HeaderAndComboVM> insulationCombos = new List<HeaderAndComboVM>();

        foreach (var seriesName in mcInsuSeries)
        {
            string selectedInsuType = string.Empty;

            // Unlike the series rows, an unsaved insulation name falls back to a Revit insulation
            // type with exactly the same name. For example, server name "X" with no saved choice
            // and a Revit type named "X" preselects that type.
            if (!savedInsulationTypesBySeries.TryGetValue(seriesName, out selectedInsuType))
            {
                // FirstOrDefault gives null when no name matches, and then nothing is preselected.
                var matchingInsu = insuSeries.Where(x => x.Name.Equals(seriesName)).Select(x => x.UniqueId).FirstOrDefault();
                selectedInsuType = matchingInsu;
            }

            // The same list of Revit insulation types is offered in every row, and only the
            // preselection differs.
            var insuTypeItems = insuSeries.Select(x => new SimpleItemVM(x.Name, x.Id.Value) { IsSelected = x.UniqueId.Equals(selectedInsuType) }).ToList();
            insuTypeItems.Sort();
            insulationCombos.Add(new HeaderAndComboVM(seriesName, insuTypeItems));
        }

        #endregion

        // The view model receives three groups of rows: systems, series and insulation.
        var viewModel = new ImportRisersWindowVM(systems, seriesCombos, insulationCombos);

        return viewModel;
    }

    #endregion

    #region Cable trays

    /// <summary>
    /// Creates ImportCableTraysWindowsVM for view. Includes data for all cable trays.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="mcCableTraySeries"></param>
    /// <returns></returns>
    private ImportCableTraysWindowVM GetCableTrayWindowVM(Document document, Dictionary<string, string> mcCableTraySeries)
    {
        // Only the names are shown. The id-to-name map stays in _cableTraySeriesById, where
        // CreateAndUpdateCableTrays resolves each segment's SeriesId.
        List<string> mcSeries = mcCableTraySeries.Values.ToList();
        mcSeries.Sort(new NaturalStringComparer());


        List<MepCurveSerieData> revitSeries = null;
        Dictionary<string, string> savedCableTrayTypesBySeries = null;

        // Loads every Revit cable tray series, offered in each row's combo.
        _revitMepCurveService.GetRevitCableTraySeries(document, out revitSeries);
        savedCableTrayTypesBySeries = _revitProjectInfo.CableTrayTypes;


        List<HeaderAndComboVM> seriesCombos = new List<HeaderAndComboVM>();

        foreach (string seriesName in mcSeries)
        {
            string selectedType = string.Empty;
            // A series name without a saved choice leaves selectedType null, so nothing is
            // preselected.
            savedCableTrayTypesBySeries.TryGetValue(seriesName, out selectedType);

            // Preselects the Revit type whose UniqueId was saved for this server series name.
            var typeItems = revitSeries.Select(x => new SimpleItemVM(x.Name, x.Id) { IsSelected = x.UniqueId.Equals(selectedType) }).ToList();
            typeItems.Sort();

            seriesCombos.Add(new HeaderAndComboVM(seriesName, typeItems));
        }

        // Cable trays have no system or insulation rows, only series rows.
        var viewModel = new ImportCableTraysWindowVM(seriesCombos);

        return viewModel;
    }

    #endregion

    /// <summary>
    /// Gets existing riser from document.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="riserId"></param>
    /// <param name="service"></param>
    /// <returns></returns>
    private MEPCurve GetExistingRiser(Document document, string riserId, TORLENIX.QuariLia.ApiClient.Model.MEP.Service service)
    {
        // Fills both riser maps on first use. After that the cached maps are reused, including ids
        // of elements that may have been deleted since.
        if (_supplyRisers == null || _returnRisers == null)
        {
            GetExistingRisers(document, out _supplyRisers, out _returnRisers);
        }

        List<ElementId> matchingIds = null;

        // The three supply service ids search the supply map, and every other service id,
        // including an unknown one, searches the return map.
        if (service.ServiceId.Equals("HVAC_V_SA") || service.ServiceId.Equals("HVAC_HS") || service.ServiceId.Equals("HVAC_CS"))
        {
            _supplyRisers.TryGetValue(riserId, out matchingIds);
        }
        else
        {
            _returnRisers.TryGetValue(riserId, out matchingIds);
        }

        // If there are no existing elements, skip this riser
        if (matchingIds == null || matchingIds.Count == 0)
        {
            // Null makes CreateAndUpdateMepCurve create a new curve instead of updating one.
            return null;
        }

        // The server point is given in millimetres and is turned into a Revit XYZ with the
        // millimetre unit.
        XYZ servicePosition = service.Position.Point.CreateTransformedXYZ(UnitTypeId.Millimeters);
        // Fittings stored under the same guid are dropped here, as are ids that no longer resolve,
        // leaving only curves.
        List<MEPCurve> riserSegments = matchingIds.Select(x => document.GetElement(x)).Where(x => x != null && x is MEPCurve).Cast<MEPCurve>().ToList();

        if (riserSegments == null || riserSegments.Count == 0)
        {
            return null;
        }

        // Picks the curve whose lowest end connector lies nearest the service point. For example,
        // with a service point at z = 0 and segments starting at z = 0 and z = 10 feet, the first
        // segment wins, so a riser split into storey segments matches the segment of that storey.
        MEPCurve riserSegment = null;
        double distance = double.MaxValue;

        foreach (MEPCurve segment in riserSegments)
        {
            // The lowest end connector stands for the bottom of a vertical segment, whichever end
            // Revit calls the start.
            var segmentPosition = segment.EndConnectors().OrderBy(x => x.Origin.Z).First().Origin;

            if (segmentPosition.DistanceTo(servicePosition) < distance)
            {
                distance = segmentPosition.DistanceTo(servicePosition);
                riserSegment = segment;
            }
        }

        return riserSegment;
    }

    /// <summary>
    /// Gets existing cable tray from document.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="cableTraySegment"></param>
    /// <returns></returns>
    private MEPCurve GetExistingCableTray(Document document, McCableTraySegment cableTraySegment)
    {
        // Filled on first use and reused. CreateAndUpdateCableTrays rebuilds the map at its start.
        if (_cableTrays == null)
        {
            GetExistingCableTrays(document, out _cableTrays);
        }

        List<ElementId> matchingIds = null;

        // Matches on the segment's own EntityId. The map also holds fitting ids, which are
        // filtered out below.
        _cableTrays.TryGetValue(cableTraySegment.EntityId, out matchingIds);

        // If there are no existing elements, skip this cable tray
        if (matchingIds == null || matchingIds.Count == 0)
        {
            return null;
        }

        // The segment point is in millimetres and is compared with connector origins in Revit
        // units.
        XYZ servicePosition = cableTraySegment.Position.Point.CreateTransformedXYZ(UnitTypeId.Millimeters);
        List<MEPCurve> trayCurves = matchingIds.Select(x => document.GetElement(x)).Where(x => x != null && x is MEPCurve).Cast<MEPCurve>().ToList();

        if (trayCurves == null || trayCurves.Count == 0)
        {
            return null;
        }

        MEPCurve correctTrayCurve = null;
        double distance = double.MaxValue;

        // Chooses the tray whose lowest end connector is nearest the segment point, the same rule
        // as for risers.
        foreach (MEPCurve trayCurve in trayCurves)
        {
            var position = trayCurve.EndConnectors().OrderBy(x => x.Origin.Z).First().Origin;

            if (position.DistanceTo(servicePosition) < distance)
            {
                distance = position.DistanceTo(servicePosition);
                correctTrayCurve = trayCurve;
            }
        }

        return correctTrayCurve;
    }

    /// <summary>
    /// Creates and updates risers. Risers are created into single point and height is defined with storey height.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="mcRisers"></param>
    /// <param name="vm"></param>
    /// <param name="transaction"></param>
    /// <param name="updatedElements"></param>
    /// <returns></returns>
    private bool CreateAndUpdateRisers(Document document, List<TORLENIX.QuariLia.ApiClient.Model.MEP.McRiser> mcRisers, ImportRisersWindowVM vm, Transaction transaction, out Dictionary<ElementId, string> updatedElements)
    {
        // A failure marks the result false, but the loop goes on, so every problem is reported
        // before the caller rolls back.
        bool success = true;
        // Receives every created or updated element with its entity id. Connection, branch joining
        // and deletion all rely on it.
        updatedElements = new Dictionary<ElementId, string>();

        // Get already existing elements from Revit
        if (_supplyRisers == null || _returnRisers == null) 
        { 
            // Builds the maps of existing risers if GetExistingRiser has not done so yet.
            GetExistingRisers(document, out _supplyRisers, out _returnRisers);
        }

        // Create a riser for each service unit
        foreach (var mcRiser in mcRisers)
        {
            // Get riser's services
            foreach (TORLENIX.QuariLia.ApiClient.Model.MEP.Service service in mcRiser.GetServicesAsList())
            {
                // Skip services without position or size
                if (service?.Position?.Point is null || service.Size is null)
                {
                    // Services without a position or size are skipped without a report and do not
                    // count as failures.
                    continue;
                }

                // Get design model storey
                BuildingStoreyData storey = _levelService.GetDesignModelStoreyById(document, mcRiser.StoreyId);

                // Abort all if storey is invalid
                if (storey?.Level == null)
                {
                    // A missing level is reported for each affected service, and only that service
                    // is skipped.
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ElementsStoreyMissing);
                    success = false;
                    continue;
                }

                #region Get user settings

                // Get selected series name and typeId
                string serieName = string.Empty;
                string matchingSerieName;
                // The duct series property is tried first and the pipe series property second, so
                // the same code serves both disciplines.
                serieName = service.TryGetServicePropertyValue("ductSeriesName", out matchingSerieName) ? matchingSerieName :
                                service.TryGetServicePropertyValue("pipeSeriesName", out matchingSerieName) ? matchingSerieName : null;

                // A service without a series name is skipped: no element is made and no message is
                // reported.
                if (!string.IsNullOrEmpty(serieName))
                {
                    // A round size looks up the round type map, and any other size the rectangular
                    // map.
                    var matchingTypes = service.Size.IsRound ? vm.SelectedCircTypeIds : vm.SelectedRectTypeIds;

                    if (!matchingTypes.TryGetValue(serieName, out var typeId))
                    {
                        // A series the user left unmapped is skipped quietly and does not mark
                        // failure.
                        continue;
                    }

                    // Get selected insulation series name and typeId if needed
                    string insuSeriesName = service.TryGetServicePropertyValue("insuSeriesName", out string matching) ? matching : string.Empty;
                    // A missing sInsu_mm defaults to 50 mm for risers, while stub branches default
                    // to 0 in CreateAndUpdateHorizontalBranches.
                    double insuThickness = service.TryGetServicePropertyValue("sInsu_mm", out double matchingSize) ? matchingSize : 50;

                    // An unmapped or empty insulation name leaves insuTypeId null. Insulate then
                    // deletes existing insulation and creates none.
                    vm.SelectedInsulationTypeIds.TryGetValue(insuSeriesName, out ElementId insuTypeId);

                    // Finally, get selected system typeId
                    vm.SelectedSystemTypeIds.TryGetValue(service.ServiceId, out var systemTypeId);

                    #endregion

                    #region Create 

                    // Convert and set locations
                    XYZ transformedOrigin = service.Position.Point.CreateTransformedXYZ(UnitTypeId.Millimeters);

                    // Set z-coordinates to match storey elevation
                    XYZ startPoint = new XYZ(transformedOrigin.X, transformedOrigin.Y, storey.Level.ProjectElevation);
                    // Risers span one whole storey starting at the level's elevation, and the
                    // server Z is ignored. For example, a level at 12 ft with a 3000 mm storey
                    // height gives an end at about 12 + 9.843 = 21.843 ft.
                    XYZ endPoint = new XYZ(transformedOrigin.X, transformedOrigin.Y, storey.Level.ProjectElevation + RevitUnitUtils.ConvertToInternalUnits(storey.StoreyHeight_mm, UnitTypeId.Millimeters));

                    // Set curveData
                    var curveData = new MepCurveData
                    {
                        EntityId = mcRiser.EntityId,
                        Size = service.Size,
                        StartPoint = startPoint,
                        EndPoint = endPoint,
                        LevelId = storey.Level.Id,
                        SerieId = typeId,
                        SystemTypeId = systemTypeId,
                        InsulationSerieId = insuTypeId,
                        InsulationThickness = RevitUnitUtils.ConvertToInternalUnits(insuThickness, UnitTypeId.Millimeters),
                        AngleInXyPlane = service.Position?.AngleInXyPlane,
                        ExistingCurve = GetExistingRiser(document, mcRiser.EntityId, service)
                    };

                    // An existing curve found by GetExistingRiser is moved and retyped instead of
                    // recreated. It keeps its ElementId, which makes it count as updated in the
                    // deletion sweep.
                    if (!CreateAndUpdateMepCurve(document, curveData, updatedElements, out _))
                    {
                        success = false;
                        continue;
                    }

                    #endregion
                }
            }
        }

        // Regenerating first makes connector origins reflect the moved and new curves before
        // overlap detection.
        document.Regenerate();
        // Joins riser segments whose ends now coincide, such as segments of neighbouring storeys,
        // with unions or transitions.
        ConnectOverlappingRisers(document, updatedElements, transaction);

        return success;
    }

    #region Stub branches

    /// <summary>
    /// Creates and updates the horizontal branches for the risers.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="designModelId"></param>
    /// <param name="revisionNumber"></param>
    /// <param name="mcRisers"></param>
    /// <param name="vm"></param>
    /// <param name="transaction"></param>
    /// <param name="updatedElements"></param>
    /// <returns></returns>
    private bool CreateAndUpdateHorizontalBranches(Document document, string designModelId, int? revisionNumber, List<TORLENIX.QuariLia.ApiClient.Model.MEP.McRiser> mcRisers, ImportRisersWindowVM vm, Transaction transaction, out Dictionary<ElementId, string> updatedElements)
    {
        // As for risers, failures mark the result false while the remaining service areas are
        // still processed.
        bool success = true;
        // Receives only branch elements. ImportRisers merges them into the riser dictionary
        // afterwards.
        updatedElements = new Dictionary<ElementId, string>();

        var operationResult = new OperationResult();

        // Get already existing elements from Revit
        if (_supplyRisers == null || _returnRisers == null)
        {
            // Fills the riser maps if no earlier step has done so yet.
            GetExistingRisers(document, out _supplyRisers, out _returnRisers);
        }

        // Fetches every vent segment and vent fitting of the model. Those owned by a service area
        // are picked out below, and all others are ignored.
        if (!_MC3Service.GetEntitiesFromDesignModel(designModelId, new List<string> { "mcVentSeg", "mcVentFit" }, revisionNumber,
                out List<IMC3Entity> segments, operationResult))
        {
            _reportService.Append(operationResult);
            return false;
        }

        // The service areas say which riser hosts a branch and which services the branch carries.
        if (!_MC3Service.GetServiceAreas(designModelId, revisionNumber, out List<McServiceArea> serviceAreas, operationResult))
        {
            _reportService.Append(operationResult);
            return false;
        }

        // Areas without an EntityId are left out, and a duplicate id would make ToDictionary
        // throw.
        var hostedServiceAreas = serviceAreas
            .Where(x => !string.IsNullOrEmpty(x.EntityId)).ToDictionary(x => x.EntityId, x => x);

        // Groups segments and fittings by the id of the service area that owns them.
        var ownedSegments = new Dictionary<string, List<IMC3Entity>>();
        // An entity that is neither a vent segment nor a vent fitting gets a null owner id and is
        // left out.
        foreach (var segment in segments)
        {
            // Determine owner id either from network segment or from fitting
            var ownerId = segment is McVentSegment ventSegment ? ventSegment.OwnerId :
                segment is McVentFitting ventFitting ? ventFitting.OwnerId : null;

            // If owner id exists, the element belongs to a service area network (not in a riser)
            if (!string.IsNullOrEmpty(ownerId) && hostedServiceAreas.ContainsKey(ownerId))
            {
                // Element is not in a riser -> it should be in a horizontal branch
                // Therefore, add the segment and its owner in a dictionary
                if (!ownedSegments.TryGetValue(ownerId, out var ownedList))
                {
                    // A new list is created the first time an owner id is met, and later entities
                    // are added to it.
                    ownedList = new List<IMC3Entity>();
                    ownedSegments.Add(ownerId, ownedList);
                }
                ownedList.Add(segment);
            }
        }

        // Get all mc risers into a dictionary with mc guid and the actual riser
        var mcRisersByEntityId = mcRisers.ToDictionary(x => x.EntityId, x => x);

        HashSet<string> handledSegmentIds = new HashSet<string>();
        HashSet<string> handledFittingIds = new HashSet<string>();
        // Each pair is one service area with all the segments and fittings it owns.
        foreach (var serviceAreaSegmentPair in ownedSegments)
        {
            // Every key came from hostedServiceAreas, so this lookup is expected to succeed.
            if (!hostedServiceAreas.TryGetValue(serviceAreaSegmentPair.Key, out var serviceArea))
            {
                // Do not use branch that has no service area
                continue;
            }

            // An area without a host riser id is skipped as well, because the branch has no riser
            // to join.
            if (serviceArea?.Services == null || string.IsNullOrEmpty(serviceArea.HostUnitId))
            {
                // Do not use branch that has no services -> it has not been modeled yet
                continue;
            }

            // The host must be one of the risers fetched for this import; otherwise the branch is
            // not built.
            if (!mcRisersByEntityId.TryGetValue(serviceArea.HostUnitId, out var mcRiser))
            {
                // No host riser available
                continue;
            }

            if (mcRiser == null)
            {
                continue;
            }

            // Take original segments and fittings from these temporary segments
            List<McVentSegment> ventSegments = serviceAreaSegmentPair.Value.OfType<McVentSegment>().ToList();
            // The entities are split by kind, because ducts are created before fittings.
            List<McVentFitting> fittings = serviceAreaSegmentPair.Value.OfType<McVentFitting>().ToList();

            // Separate branches that have more than one service
            foreach (var service in serviceArea.Services)
            {
                // A service without a size gives no branch.
                if (service?.Size is null)
                {
                    continue;
                }

                // Check service settings conditions
                string serieName = service.TryGetServicePropertyValue("ductSeriesName", out string matchingSerieName) ? matchingSerieName : null;
                // A service is used only when its duct series is mapped in both the round and the
                // rectangular maps and its service id has a system type. Its segments then stay
                // unclaimed for a later service of the same area.
                if (string.IsNullOrEmpty(serieName)
                    || !vm.SelectedCircTypeIds.TryGetValue(serieName, out var circTypeId)
                    || !vm.SelectedRectTypeIds.TryGetValue(serieName, out var rectTypeId)
                    || !vm.SelectedSystemTypeIds.TryGetValue(service.ServiceId, out var systemTypeId))
                {
                    continue;
                }

                // Do not use segments/fittings that have already been used for another service
                // This handling is used temporarily to separate branches that feed multiple services
                var serviceVentSegments = ventSegments.Where(x => handledSegmentIds.Add(x.EntityId)).ToList();
                // HashSet.Add returns false for an id already claimed, so the Where both filters
                // and claims, and ToList makes it run at once. For example, with services SA and
                // EA sharing segments s1 and s2, SA takes both, and EA finds nothing and is
                // skipped.
                var serviceVentFittings = fittings.Where(x => handledFittingIds.Add(x.EntityId)).ToList();

                // A service whose entities were all claimed by an earlier service is passed over.
                if (serviceVentSegments.Count == 0 && serviceVentFittings.Count == 0)
                {
                    continue;
                }

                // Get insulation serie from the matching service of the host riser
                ElementId insuTypeId = null;
                // The insulation comes from the host riser's service with the same service id.
                // Without one, the branch gets no insulation type and zero thickness.
                var insuThickness = 0d;
                var riserService = mcRiser.Services?.FirstOrDefault(x => x.ServiceId == service.ServiceId);
                if (riserService != null)
                {
                    var insuSeriesName = riserService.TryGetServicePropertyValue("insuSeriesName", out string matching) ? matching : string.Empty;
                    // An unmapped insulation name leaves insuTypeId null, so the branch is built
                    // without insulation.
                    vm.SelectedInsulationTypeIds.TryGetValue(insuSeriesName, out insuTypeId);

                    var insuThickness_mm = riserService.TryGetServicePropertyValue("sInsu_mm", out double matchingSize) ? matchingSize : 0;
                    // Here a missing thickness is 0 mm, not the 50 mm used for risers, and it is
                    // converted to Revit units before use.
                    insuThickness = RevitUnitUtils.ConvertToInternalUnits(insuThickness_mm, UnitTypeId.Millimeters);
                }

                // Segments are built before fittings inside this call, because bends snap to the
                // connectors of ducts created here.
                if (!CreateDuctsAndFittings(document, serviceVentSegments, serviceVentFittings, circTypeId, rectTypeId, systemTypeId, insuTypeId, insuThickness, updatedElements))
                {
                    success = false;
                }
            }
        }

        return success;
    }

    /// <summary>
    /// Connects horizontal stub branches to already created risers.
    /// Riser ends are adjusted after all the branch fittings have been created.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="mcRisers"></param>
    /// <param name="updatedElements"></param>
    /// <param name="updatedBranchElements"></param>
    /// <returns></returns>
    private bool ConnectBranchesToRisers(Document document, List<McRiser> mcRisers, Dictionary<ElementId, string> updatedElements, Dictionary<ElementId, string> updatedBranchElements)
    {
        // Each failed intersection marks the result false, and the loop moves on to the next one.
        bool success = true;
        // Each entry pairs a created junction fitting with whether it is a tap. The second loop
        // uses the flag to choose tap or tee handling.
        List<(FamilyInstance, bool)> createdFittings = new List<(FamilyInstance, bool)>();
        // Only curves are compared: the updated risers as vertical candidates and the branch
        // elements as horizontal ones. The result holds at most one riser per branch, with the
        // nearest same-domain pair of end connectors.
        List<(MEPCurve riser, MEPCurve branch, Connector connector1, Connector connector2)> intersectingCurves = GetIntersectingCurves(document, updatedElements.Keys.ToList(), updatedBranchElements.Keys.ToList());

        foreach (var intersection in intersectingCurves)
        {
            // Intersecting curves & closest connectors
            var riser = intersection.riser;
            // connector1 is the riser end nearest to the branch, and connector2 is the branch end
            // nearest to the riser.
            var branch = intersection.branch;
            var riserConnector = intersection.connector1;
            var branchConnector = intersection.connector2;

            // Skip if any element reserved
            if (!document.PermissionToEditElement(riser.Id, out var editor))
            {
                // Worksharing permission is checked on the riser, the branch and the riser end's
                // neighbour, because the junction code disconnects, moves or deletes all of them.
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ConnectRiserReserved + ": " + editor, riser);
                success = false;
                continue;
            }
            if (!document.PermissionToEditElement(branch.Id, out editor))
            {
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ConnectRiserReserved + ": " + editor, branch);
                success = false;
                continue;
            }

            // Get the connector connected to the riser's end
            Connector neighbourConnector = riserConnector.NeighbourConnector();
            // The neighbour at the riser end may be moved, deleted or reconnected by the junction
            // code, so it must be editable too.
            if (neighbourConnector != null
                && !document.PermissionToEditElement(neighbourConnector.Owner.Id, out editor))
            {
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserNeighbourReserved + ": " + editor, neighbourConnector.Owner);
                success = false;
                continue;
            }

            // Check if preferred junction type is Tap
            MEPCurveType curveType = document.GetElement(riser.GetTypeId()) as MEPCurveType;
            // The riser type's routing preference decides the junction: Tee gives a tee fitting,
            // Tap gives a takeoff, and any other type leaves createdFitting null, which is
            // reported as a failed junction.
            PreferredJunctionType? junctionType = curveType?.RoutingPreferenceManager.PreferredJunctionType;
            bool curveTapJunctionType = junctionType == PreferredJunctionType.Tap;

            // Create fittings
            FamilyInstance createdFitting = null;
            ElementId temporaryDuctId = null;
            try
            {
                if (junctionType == PreferredJunctionType.Tee)
                {
                    // temporaryDuctId returns the extra duct that CreateTeeFitting left in place,
                    // or null.
                    createdFitting = CreateTeeFitting(document, riser, riserConnector, branchConnector, neighbourConnector, updatedElements, out temporaryDuctId);
                }
                else if (curveTapJunctionType)
                {
                    createdFitting = CreateTapFitting(document, riser, riserConnector, branchConnector, neighbourConnector);
                }
            }
            catch (InvalidOperationException)
            {
                // A Revit InvalidOperationException from fitting creation is reported against the
                // curve type, and that intersection is skipped.
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserJunctionFailed, curveType);
                success = false;
                continue;
            }
            
            if (createdFitting == null)
            {
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserJunctionFailed, curveType);
                success = false;
                continue;
            }

            // Regenerating gives the new fitting its connectors and geometry before insulation and
            // the neighbour checks.
            document.Regenerate();
            // The fitting is queued for the second pass, which moves the riser's free end only
            // after all junctions exist.
            createdFittings.Add((createdFitting, curveTapJunctionType));

            // Insulate created fitting if it's needed
            var insulations = InsulationLiningBase.GetInsulationIds(document, riser.Id);
            // Insulation type and thickness are copied from the riser's first insulation element.
            // An uninsulated riser leaves both the fitting and the temporary duct bare.
            if (insulations != null && insulations.Count > 0 && document.GetElement(insulations.First()) is InsulationLiningBase insulation)
            {
                Insulate(document, createdFitting.Id, insulation.GetTypeId(), insulation.Thickness);

                // Insulate also the remaining temporary duct if it has no insulation yet
                if (temporaryDuctId != null && document.GetElement(temporaryDuctId) != null && InsulationLiningBase.GetInsulationIds(document, temporaryDuctId).Count == 0)
                {
                    // The leftover temporary duct is insulated like the riser, but only when it
                    // still exists and has no insulation yet.
                    Insulate(document, temporaryDuctId, insulation.GetTypeId(), insulation.Thickness);
                }
            }

            // Gives the fitting, a fitting Revit may have put in its place and the temporary duct
            // the riser's entity id, so the deletion sweep keeps them.
            SaveCreatedFittings(riser, createdFitting, branchConnector, temporaryDuctId, updatedElements);
        }
        
        // Adjust riser ends
        foreach (var (createdFitting, isTapJunction) in createdFittings)
        {
            // The result is not used: a riser whose end cannot be adjusted keeps its current end
            // and does not fail the import.
            AdjustRiserEndPointsAndReducers(document, createdFitting, isTapJunction, mcRisers, updatedElements);
            // Regenerating after each adjustment lets the next fitting read connector positions
            // that include the moves just made.
            document.Regenerate();
        }

        return success;
    }

    /// <summary>
    /// Adjusts and connects riser's end points to correct position. This needs to be done for each riser since riser's end point is changed each time.
    /// The free riser end is moved below the branch and capped, and an extra duct before a transition is removed for tee junctions.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="branchFitting"></param>
    /// <param name="isTap"></param>
    /// <param name="mcRisers"></param>
    /// <param name="updatedElements"></param>
    /// <returns></returns>
    private bool AdjustRiserEndPointsAndReducers(Document document, FamilyInstance branchFitting, bool isTap, List<McRiser> mcRisers, Dictionary<ElementId, string> updatedElements)
    {
        // Defaults only, overwritten by TryGetBranchData.
        Connector connectorTowardRoot = default;
        Connector connectorAwayFromRoot = default;
        XYZ branchCenterPoint = default;
        double branchHeight = default;

        // Works out which riser connector of the junction faces the root riser and where the
        // junction centre and branch half-size lie.
        if (!TryGetBranchData(branchFitting, isTap, mcRisers, updatedElements, out connectorTowardRoot, out connectorAwayFromRoot, out branchCenterPoint, out branchHeight))
        {
            return false;
        }

        // Both connectors are needed to know which side of the riser to move and cap.
        if (connectorTowardRoot == null || connectorAwayFromRoot == null)
        {
            return false;
        }

        #region Move riser's end point for ventilation system
        // Move riser's other end point below the branch
        var endConnector = connectorAwayFromRoot.Owner is Duct ? connectorAwayFromRoot : connectorAwayFromRoot.NextConnectorInDirection(connectorAwayFromRoot.Direction());

        // The connector away from the root is used directly when it belongs to a duct, or else the
        // next connector along its direction. That end is moved and capped only while it is still
        // free, and an end already connected is left alone.
        if (endConnector != null && !endConnector.IsConnected)
        {
            if (endConnector.Owner is Duct riserEndDuct)
            {
                // Move end point to 50 mm below the branch transition
                endConnector.Origin = branchCenterPoint + connectorAwayFromRoot.Direction().Multiply(branchHeight + 0.164041995);
                // Regenerate before capping, so that the cap is created at the moved end.
                document.Regenerate();

                // Create cap fitting on riser's end point
                if (!riserEndDuct.TryCreateCap(endConnector, out var plugFitting))
                {
                    // A failed cap returns false after the report, and the caller goes on with the
                    // next fitting.
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserPlugCreationFailed, riserEndDuct);
                    return false;
                }
                if (plugFitting != null)
                {
                    // The cap gets the same entity id as the duct it closes, so the deletion sweep
                    // keeps it.
                    SaveRiserParts(riserEndDuct, [plugFitting], updatedElements);
                }
            }
        }
        #endregion

        #region Ventilation system reducers
        // Remove unnecessary plug ducts before a transition
        if (!isTap)
        {
            // For tees, the code walks up to three connectors past the junction, away from the
            // root. The pattern duct, transition, duct marks the first duct as a short piece left
            // between the tee and an existing reducer.
            var tapDirection = connectorAwayFromRoot.Direction();
            var firstPotentialReducer = connectorAwayFromRoot.NextConnectorInDirection(tapDirection);
            var secondPotentialReducer = firstPotentialReducer?.NextConnectorInDirection(tapDirection);
            var reducerNeighbor = firstPotentialReducer?.NeighbourConnector();
            var thirdPotentialReducer = secondPotentialReducer?.NextConnectorInDirection(tapDirection);

            // Taken only when the reducer's neighbour is missing or has the same size as the
            // junction end, so that the reducer can sit directly on the junction.
            if (firstPotentialReducer?.Owner is Duct extraDuct
                && secondPotentialReducer?.Owner is FamilyInstance reducer && reducer.PartType() == PartType.Transition
                && thirdPotentialReducer?.Owner is Duct
                && (reducerNeighbor is null || reducerNeighbor.SizeEquals(connectorAwayFromRoot))) 
            {
                // Move the reducer to connect to the riser end in the correct place
                var plugLocation = connectorAwayFromRoot.Origin;

                // Unnecessary duct needs to be removed
                updatedElements.Remove(extraDuct.Id); 
                // The id is removed from updatedElements before deleting, so the removed piece is
                // not recorded as an updated element.
                document.Delete(extraDuct.Id);

                // Move reducer to the correct place where the plug piece was
                ElementTransformUtils.MoveElement(document, reducer.Id, plugLocation - reducerNeighbor.Origin);
                // Regenerate before ConnectTo so the moved reducer's connector sits on the
                // junction connector.
                document.Regenerate();

                // Connect the previously existing reducer to the correct place
                reducerNeighbor.ConnectTo(connectorAwayFromRoot);
            }
        }
        #endregion

        #region Tap junction transition
        else
        {
            // Move the transition on the riser's end below the branch
            var neighbourConnector = connectorAwayFromRoot.NeighbourConnector();
            // For taps, the neighbour of the far riser end must be a transition fitting; otherwise
            // there is nothing to move and the method reports success.
            if (neighbourConnector?.Owner is not FamilyInstance transition || transition.PartType() != PartType.Transition)
            {
                return true;
            }

            var direction = connectorAwayFromRoot.Direction();
            // The target is the junction centre shifted past the branch half-size plus a fixed
            // clearance. For example, a centre at z = 20, a round branch of radius 0.5 and a
            // direction of (0,0,-1) give z = 20 − 0.5 − 0.164 ≈ 19.336.
            var targetPoint = branchCenterPoint + direction.Multiply(branchHeight + 0.164041995);
            var moveVector = targetPoint - neighbourConnector.Origin;

            // The whole transition is moved by the offset that puts its neighbouring connector on
            // the target point.
            ElementTransformUtils.MoveElement(document, transition.Id, moveVector);
        }

        #endregion

        return true;
    }

    /// <summary>
    /// Finds the two riser-side connectors around a junction fitting, the junction centre on the
    /// riser axis and half the branch size. It then labels the connectors as toward or away from
    /// the root riser.
    /// </summary>
    private bool TryGetBranchData(FamilyInstance branchFitting, bool isTap, List<McRiser> mcRisers, Dictionary<ElementId, string> updatedElements, out Connector connectorTowardRoot, out Connector connectorAwayFromRoot, out XYZ branchCenterPoint, out double branchHeight)
    {
        // Every false return leaves these defaults in place, and the caller then does nothing.
        connectorTowardRoot = null;
        connectorAwayFromRoot = null;
        branchCenterPoint = XYZ.Zero;
        branchHeight = 0;

        Connector riserConnector1 = null;
        Connector riserConnector2 = null;

        // Taps and tees expose the riser differently: a tap sits on the riser body, while a tee
        // splits the riser into two run connectors.
        if (isTap)
        {
            // For taps: find the MEPCurve connector
            Connector mepCurveConnector = branchFitting.EndConnectors()
                .Select(c => c.NeighbourConnector())
                .FirstOrDefault(c => c != null && c.ConnectorType == ConnectorType.Curve);

            // For a tap, the first end-connector neighbour of type Curve is taken as the riser's
            // connection, and its owner supplies both riser ends.
            if (mepCurveConnector != null)
            {
                // Get the MEPCurve's connectors
                MEPCurve riserSegment = mepCurveConnector.Owner as MEPCurve;
                if (riserSegment == null)
                {
                    return false;
                }

                // The start and end connectors of the riser segment become the pair to label.
                riserConnector1 = riserSegment.StartConnector();
                riserConnector2 = riserSegment.EndConnector();

                if (riserConnector1 == null || riserConnector2 == null)
                {
                    return false;
                }

                // Calculate center point: closest position of the branch connection on the riser
                Line riserLine = Line.CreateBound(riserConnector1.Origin, riserConnector2.Origin);
                // The junction centre is the tap connector projected onto the riser axis.
                var projection = riserLine.Project(mepCurveConnector.Origin);

                if (projection?.XYZPoint == null)
                {
                    return false;
                }

                // branchHeight is the radius for round connectors and half the height otherwise.
                // For example, a 400 mm round connector gives 200 mm, about 0.656 ft.
                branchCenterPoint = projection.XYZPoint;
                branchHeight = mepCurveConnector.Shape == ConnectorProfileType.Round 
                    ? mepCurveConnector.Radius 
                    : mepCurveConnector.Height / 2;
            }
        }
        else
        {
            // For tees: get the two connectors
            var connectors = branchFitting.MEPModel?.ConnectorManager?.Connectors?.OppositeDirectionEndConnectors();
            
            // For a tee, exactly two connectors pointing in opposite directions are needed. The
            // centre is their midpoint and branchHeight half their distance: connectors at z = 10
            // and z = 12 give a centre at z = 11 and a height of 1.
            if (connectors is { Count: 2 })
            {
                riserConnector1 = connectors[0];
                riserConnector2 = connectors[1];
                branchCenterPoint = riserConnector1.Origin + (riserConnector2.Origin - riserConnector1.Origin) / 2;
                branchHeight = riserConnector1.Origin.DistanceTo(riserConnector2.Origin) / 2;
            }
        }

        // A tap without a Curve neighbour, or a tee without exactly two opposite connectors, ends
        // up here.
        if (riserConnector1 == null || riserConnector2 == null)
        {
            return false;
        }

        // Determine which connector is toward the root by checking riser roles
        XYZ rootDirection = FindRiserRootDirection(riserConnector1, riserConnector2, mcRisers);

        // Null means neither side could be traced to a known riser.
        if (rootDirection == null)
        {
            return false;
        }

        // Assign connectors based on which points toward root
        connectorTowardRoot = riserConnector1.Direction().IsAlmostEqualTo(rootDirection)
            ? riserConnector1
            : riserConnector2;
        // connectorTowardRoot is the first connector when its direction matches the root direction
        // and the second one otherwise; the remaining connector is connectorAwayFromRoot.
        connectorAwayFromRoot = connectorTowardRoot == riserConnector1
            ? riserConnector2
            : riserConnector1;

        return true;
    }


    /// <summary>
    /// Determines which direction points toward the riser root by checking role code.
    /// </summary>
    /// <param name="riserConnector1"></param>
    /// <param name="riserConnector2"></param>
    /// <param name="mcRisers"></param>
    /// <returns></returns>
    private XYZ FindRiserRootDirection(Connector riserConnector1, Connector riserConnector2, List<McRiser> mcRisers)
    {
        // Order of decision: a side proven to be root wins. Otherwise a side proven not to be root
        // makes the other side root, and if neither riser is known the result is null. For
        // example, root1 null and root2 false return riserConnector1's direction.
        bool? root1 = IsRootSide(riserConnector1, mcRisers);

        if (root1 == true)
        {
            return riserConnector1.Direction();
        }

        // The second side is checked only when the first one is not known to be the root.
        bool? root2 = IsRootSide(riserConnector2, mcRisers);

        if (root2 == true)
        {
            return riserConnector2.Direction();
        }

        // The first side is a known non-root riser, so the root must lie in the other direction.
        if (root1 == false)
        {
            return riserConnector2.Direction();
        }

        if (root2 == false)
        {
            return riserConnector1.Direction();
        }

        // Neither end could be matched to a fetched riser.
        return null;
    }

    /// <summary>
    /// Determines if a connector points toward the root by checking the riser.
    /// </summary>
    /// <param name="riserConnector"></param>
    /// <param name="mcRisers"></param>
    /// <returns></returns>
    private bool? IsRootSide(Connector riserConnector, List<McRiser> mcRisers)
    {
        // Walks from the connector to the far end of the chain in that direction, then reads the
        // entity id stored on the owner of that end.
        var connector = FindEndConnectorOfRiser(riserConnector);
        MC3DataStorage dataStorage = new MC3DataStorage(connector.Owner);
        // A chain end without a matching fetched riser gives null, meaning unknown rather than
        // false.
        var riser = mcRisers.FirstOrDefault(x => x.EntityId.Equals(dataStorage.MC3Guid));

        if (riser is null)
        {
            return null;
        }

        // A case-sensitive ordinal comparison with the function id RT_ROOT.
        return riser.FunctionId.Equals("RT_ROOT", StringComparison.Ordinal);
    }

    private Connector FindEndConnectorOfRiser(Connector startConnector)
    {
        // The direction is taken once from the starting connector and kept for the whole walk.
        XYZ riserDirection = startConnector.Direction();
        Connector currentConnector = startConnector;

        // NextConnectorInDirection is followed at most 1000 times. The bound makes the walk end in
        // every case, and the last connector reached is returned.
        for (int i = 0; i < 1000; i++)
        {
            Connector nextConnector = currentConnector.NextConnectorInDirection(riserDirection);

            if (nextConnector == null)
            {
                break;
            }

            currentConnector = nextConnector;
        }

        return currentConnector;
    }
    
    /// <summary>
    /// Saves created fitting and related parts. Fitting might have changed after regeneration.
    /// </summary>
    /// <param name="riser"></param>
    /// <param name="createdFitting"></param>
    /// <param name="branchConnector"></param>
    /// <param name="temporaryDuctId"></param>
    /// <param name="updatedElements"></param>
    private void SaveCreatedFittings(MEPCurve riser, FamilyInstance createdFitting, Connector branchConnector, ElementId temporaryDuctId, Dictionary<ElementId, string> updatedElements)
    {
        // All elements that need to be updated
        List<Element> createdParts = new List<Element>(){ createdFitting };

        // Verify that Revit didn't change the created fitting for some reason:
        var neighbourConnector = branchConnector.NeighbourConnector();
        
        // If the branch connector's neighbour now belongs to a different family instance than the
        // one created, that instance is stamped as well.
        if (neighbourConnector?.Owner != null && neighbourConnector.Owner.Id != createdFitting.Id)
        {
            // Fitting changed -> Save riser data also to the new fitting
            if (neighbourConnector.Owner is FamilyInstance familyInstance)
            {
                createdParts.Add(familyInstance);
            }
        }

        // The temporary duct is kept only when CreateTeeFitting did not delete it.
        if (temporaryDuctId != null)
        {
            // Save remaining temporary duct so it is linked to the riser too
            var element = createdFitting.Document.GetElement(temporaryDuctId);

            if (element != null)
            {
                createdParts.Add(element);
            }
        }

        // Nothing is stamped unless the riser itself is in updatedElements, because the entity id
        // is taken from its entry.
        SaveRiserParts(riser, createdParts, updatedElements);
    }

    /// <summary>
    /// Copies the riser's entity id onto each part. A riser missing from updatedElements leaves the
    /// parts unstamped and unrecorded, without a report.
    /// </summary>
    private static void SaveRiserParts(Element riser, IEnumerable<Element> parts, Dictionary<ElementId, string> updatedElements)
    {
        if (!updatedElements.TryGetValue(riser.Id, out var entityId))
        {
            return;
        }

        foreach (var part in parts)
        {
            SaveCreatedElement(part, entityId, updatedElements);
        }
    }

    /// <summary>
    /// Stores the entity id in the element's TORLENIX data and records it through the indexer, so a
    /// repeated call overwrites the entry instead of throwing.
    /// </summary>
    private static void SaveCreatedElement(Element element, string entityId, Dictionary<ElementId, string> updatedElements)
    {
        var mc3DataStorage = new MC3DataStorage(element);
        mc3DataStorage.MC3Guid = entityId;
        mc3DataStorage.SaveSettings();

        // Update to the exact same data
        updatedElements[element.Id] = entityId;
    }
    #endregion

    #region Fittings

    /// <summary>
    /// Creates tee fitting if preferred junction type is "Tee".
    /// Removes unnecessary offset fitting and reconnects the riser's old neighbour to the new position.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="riser"></param>
    /// <param name="riserConnector"></param>
    /// <param name="branchConnector"></param>
    /// <param name="neighbourConnector"></param>
    /// <param name="updatedElements"></param>
    /// <param name="temporaryDuctId"></param>
    /// <returns></returns>
    private FamilyInstance CreateTeeFitting(Document document, MEPCurve riser, Connector riserConnector, Connector branchConnector, Connector neighbourConnector, Dictionary<ElementId, string> updatedElements, out ElementId temporaryDuctId)
    {
        // Null unless a temporary duct survives to the end of the method.
        temporaryDuctId = null;

        // A connected riser end is freed first, so the tee can take riserConnector as its first
        // run.
        if (neighbourConnector != null)
        {
            // Disconnect elements for further use
            riserConnector.DisconnectFrom(neighbourConnector);

            // An offset fitting between the riser and its neighbour is deleted, and the element on
            // its far side becomes the neighbour to reconnect. If that far side has no neighbour,
            // the offset fitting stays.
            if (neighbourConnector.Owner is FamilyInstance familyInstance && familyInstance.PartType() == PartType.Offset)
            {
                // Delete offset fitting and use the element connected to its other end instead
                var otherConnector = familyInstance.EndConnectors().FirstOrDefault(c => c.Id != neighbourConnector.Id);
                neighbourConnector = otherConnector?.NeighbourConnector();

                if (neighbourConnector != null)
                {
                    updatedElements.Remove(familyInstance.Id);
                    // The offset fitting is removed from updatedElements before it is deleted, so
                    // no stale id is recorded.
                    document.Delete(familyInstance.Id);
                }
            }
        }
        
        // The tee needs a second run connector in line with the riser, which the temporary duct
        // starting at the riser end provides.
        if (!CreateTemporaryCurve(document, riser, riserConnector, out Connector connector1, out Connector connector2)
            || connector1 == null || connector2 == null)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserBranchConnectFailed, riser);
            // No tee exists yet at this point, so only the report is added, and the caller reports
            // the failed junction as well.
            return null;
        }

        // Create tee fitting
        var createdFitting = document.Create.NewTeeFitting(riserConnector, connector1, branchConnector);

        // NewTeeFitting takes the riser end, the temporary duct's near end and the branch end, in
        // that order.
        if (createdFitting == null)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserBranchConnectFailed, riser);
            return null;
        }

        document.Regenerate();

        // Get temporary curve's id before it's possibly deleted
        var element = connector1.Owner;
        // Kept as an id, because the element may be deleted further down; a later GetElement tells
        // whether it survived.
        var temporaryCurveId = element.Id; 

        // An existing transition stays on the run: the temporary duct is cut to a short piece, and
        // the transition is moved onto its far end.
        if (neighbourConnector?.Owner is FamilyInstance neighbourFamilyInstance && neighbourFamilyInstance.PartType() == PartType.Transition)
        {
            // Shorten the temporary curve to 20 mm and connect the old transition to its far end
            connector2.Origin = connector1.Origin.Add(connector2.Direction().Multiply(0.065616798));
            // Regenerate so the shortened duct's far connector has its new origin before anything
            // is moved onto it.
            document.Regenerate();

            var neighbourConnectorToDuct = connector1.NeighbourConnector();
            if (neighbourConnectorToDuct != null)
            {
                // Moves the old transition onto the short duct's far end and connects it there.
                MoveNeighbourAndConnect(document, neighbourConnector, connector2);
            }
        }
        else
        {
            var neighbourConnectorToDuct = connector1.NeighbourConnector();
            // Without a transition, the neighbour replaces the temporary duct entirely: the tee's
            // connector on the duct side is freed, the neighbour is moved onto it and connected,
            // and then the duct is deleted.
            if (neighbourConnectorToDuct != null && neighbourConnector != null)
            {
                // Connectors can't be connected directly since they are in different duct elements
                neighbourConnectorToDuct.DisconnectFrom(connector1);

                // Move to the correct place
                MoveNeighbourAndConnect(document, neighbourConnector, neighbourConnectorToDuct);

                // Deleted last, after the neighbour has been connected in its place.
                document.Delete(temporaryCurveId);
            }
        }

        // Return temporary duct if it still exists
        temporaryDuctId = document.GetElement(temporaryCurveId) != null ? temporaryCurveId : null;

        // The tee is returned even when no neighbour was reconnected.
        return createdFitting;
    }

    /// <summary>
    /// A fitting is moved as a whole by the offset between the two connectors, while a curve gets
    /// its end connector origin set, which stretches it. Regenerate runs before ConnectTo so that
    /// both connectors coincide.
    /// </summary>
    private static void MoveNeighbourAndConnect(Document document, Connector neighbourConnector, Connector targetConnector)
    {
        // Move to the correct place
        if (neighbourConnector.Owner is FamilyInstance)
        {
            var moveVector = targetConnector.Origin - neighbourConnector.Origin;
            ElementTransformUtils.MoveElement(document, neighbourConnector.Owner.Id, moveVector);
        }
        else
        {
            neighbourConnector.Origin = targetConnector.Origin;
        }

        document.Regenerate();
        // Connect
        targetConnector.ConnectTo(neighbourConnector);
    }

    /// <summary>
    /// Creates tap fitting if preferred junction type is "Tap".
    /// </summary>
    /// <param name="document"></param>
    /// <param name="riser"></param>
    /// <param name="riserConnector"></param>
    /// <param name="branchConnector"></param>
    /// <param name="neighbourConnector"></param>
    /// <returns></returns>
    private FamilyInstance CreateTapFitting(Document document, MEPCurve riser, Connector riserConnector, Connector branchConnector, Connector neighbourConnector)
    {
        // Create tap fitting
        var createdFitting = document.Create.NewTakeoffFitting(branchConnector, riser); 

        // NewTakeoffFitting attaches the branch end to the body of the riser curve, with no split.
        if (createdFitting == null)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserBranchConnectFailed, riser);
            return null;
        }

        // Regenerate so the riser and branch connectors reflect the new takeoff before the
        // distances are measured.
        document.Regenerate();

        // Gap of 20 mm
        double gap = 0;
        // The gap is half the branch size plus a fixed clearance. Shapes that are neither round
        // nor rectangular leave the gap at 0, so the riser end is not moved for them.
        if (branchConnector.Shape == ConnectorProfileType.Round)
        {
            gap = branchConnector.Radius + 0.06561679790026247;
        }
        else if (branchConnector.Shape == ConnectorProfileType.Rectangular)
        {
            gap = (branchConnector.Height / 2) + 0.06561679790026247;
        }

        // If branch is too close to riser's end, move the riser end away from the fitting
        if (Math.Abs(riserConnector.Origin.Z - branchConnector.Origin.Z) < gap)
        {
            // The new end is the branch point projected onto the riser axis, shifted by the gap
            // along the riser connector's direction. For example, a riser end at z = 10, a branch
            // at z = 10.3 and a round radius of 0.5 give a gap of about 0.566. Since 0.3 < 0.566,
            // the end moves to z = 10.3 shifted 0.566 along that direction.
            Line riserLine = Line.CreateBound(riser.StartPoint(), riser.EndPoint());
            var branchProjection = riserLine.Project(branchConnector.Origin);
            XYZ newPoint = branchProjection.XYZPoint.Add(riserConnector.Direction().Multiply(gap));

            if (neighbourConnector?.Owner is FamilyInstance)
            {
                // Move the neighbouring fitting together with the riser end
                var moveVector = newPoint - riserConnector.Origin;
                // A neighbouring fitting is moved by the same offset as the riser end, so it stays
                // aligned with it.
                ElementTransformUtils.MoveElement(document, neighbourConnector.Owner.Id, moveVector);
            }
            else
            {
                // Without a fitting neighbour, the riser end connector is moved directly, which
                // lengthens or shortens the riser.
                riserConnector.Origin = newPoint;
            }
        }

        return createdFitting;
    }

    /// <summary>
    /// Create temporary curve with correct type for connecting curve into riser curves.
    /// Without a temporary curve, transition fitting doesn't match the desired layout.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="riser"></param>
    /// <param name="riserConnector"></param>
    /// <param name="connector1"></param>
    /// <param name="connector2"></param>
    /// <returns></returns>
    private bool CreateTemporaryCurve(Document document, MEPCurve riser, Connector riserConnector, out Connector connector1, out Connector connector2)
    {
        // Both out connectors stay null on every false return.
        connector1 = null;
        connector2 = null;

        // Only duct risers can get a temporary curve; a pipe riser returns false, and
        // CreateTeeFitting then reports the failed connection.
        if (riser is not Duct riserDuct)
        {
            return false;
        }

        // Ventilation duct specific logic
        ElementId ductSystemId = riser.MEPSystem?.GetTypeId();
        // The temporary duct uses the riser's system type and start level, so that Revit accepts
        // it in the riser's network.
        ElementId ductLevelParameter = riser.GetElementIdParameter(BuiltInParameter.RBS_START_LEVEL_PARAM);

        if (ductSystemId == null || ductLevelParameter == null)
        {
            return false;
        }

        // Create duct start and end point to some distance below riser end connector to create better transition shape
        XYZ startPoint = riserConnector.Origin;
        // The temporary duct starts at the riser end and runs 3 feet, in Revit internal units,
        // along the riser connector's direction.
        XYZ endPoint = startPoint + riserConnector.Direction().Multiply(3);
        Duct tempDuct = null;
        try
        {
            // The riser's own duct type is used, so the tee is chosen from the same routing
            // preferences.
            tempDuct = Duct.Create(document, ductSystemId, riserDuct.GetTypeId(), ductLevelParameter, startPoint, endPoint);
        }
        catch (ArgumentException)
        {
            // Wrong SystemType (SA/EA) and duct types combination
            _reportService.AddMessage(ResultType.Error, _disciplineId == DisciplineId.Ventilation ? Resources.Localizations.Error_DuctCreationFailed : Resources.Localizations.Error_PipeCreationFailed);
            // An ArgumentException is reported with the discipline's duct or pipe creation
            // message.
            return false;
        }
        catch (InvalidOperationException)
        {
            // Same Point1 and Point2 or vertical duct
            _reportService.AddMessage(ResultType.Error, _disciplineId == DisciplineId.Ventilation ? Resources.Localizations.Error_DuctCreationFailed : Resources.Localizations.Error_PipeCreationFailed);
            // An InvalidOperationException from Duct.Create is reported in the same way.
            return false;
        }

        if (tempDuct == null)
        {
            // Wrong duct type family type, etc.
            _reportService.AddMessage(ResultType.Error, _disciplineId == DisciplineId.Ventilation ? Resources.Localizations.Error_DuctCreationFailed : Resources.Localizations.Error_PipeCreationFailed);
            return false;
        }

        // Set direction same as riser
        tempDuct.LocationRotate(riser.Normal());

        // Set same size as riser
        if (riserConnector.Shape == ConnectorProfileType.Round)
        {
            // The size parameters are copied from the riser, so the tee sees equal runs on both
            // sides.
            double width = riser.GetDoubleParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            tempDuct.SetDoubleParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, width);
        }
        else 
        {
            double width = riser.GetDoubleParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            double height = riser.GetDoubleParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            tempDuct.SetDoubleParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, width);
            tempDuct.SetDoubleParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, height);
        }

        // Regenerate so the resized duct's connectors are in place before they are searched.
        document.Regenerate();

        // Get new connectors
        var newConnector1 = tempDuct.EndConnectors().FirstOrDefault(x => x.Origin.DistanceTo(riserConnector.Origin) < 0.001);
        // connector1 is the end lying within 0.001 of the riser end, and connector2 is the other
        // end.
        var newConnector2 = tempDuct.EndConnectors().FirstOrDefault(x => newConnector1 == null || x.Id != newConnector1.Id);

        // Fails when no end of the new duct lies on the riser end.
        if (newConnector1 == null || newConnector2 == null)
        {
            return false;
        }

        connector1 = newConnector1;
        connector2 = newConnector2;

        return true;
    }

    #endregion

    #region Loops

    /// <summary>
    /// Gets the closest connectors of the same domain from two MEPCurves.
    /// </summary>
    /// <param name="riser"></param>
    /// <param name="branch"></param>
    /// <returns></returns>
    private (Connector, Connector, double)? GetClosestConnectors(MEPCurve riser, MEPCurve branch)
    {
        // Only end connectors count; tap connectors on the curve body are ignored.
        var riserConnectors = riser.EndConnectors().ToList();
        var branchConnectors = branch.EndConnectors().ToList();

        // A curve without end connectors cannot be paired, and null tells the caller to drop the
        // pair.
        if (riserConnectors.Count == 0 || branchConnectors.Count == 0)
        {
            return null;
        }

        (Connector, Connector, double)? result = null;
        double distance = double.MaxValue;

        foreach (var riserConnector in riserConnectors)
        {
            foreach (var branchConnector in branchConnectors)
            {
                // Only pairs in the same domain are compared, so connectors of different domains
                // are never paired. For example, riser ends at distances 0.2 and 5 from a branch
                // end give the 0.2 pair.
                if (riserConnector.Domain == branchConnector.Domain)
                {
                    var testDistance = riserConnector.Origin.DistanceTo(branchConnector.Origin);

                    if (testDistance < distance)
                    {
                        distance = testDistance;
                        result = (riserConnector, branchConnector, testDistance);
                    }
                }
            }
        }

        // Null when no pair shares a domain.
        return result;
    }

    /// <summary>
    /// Find all the intersecting horizontal branches that should get into riser and sort them so the closest branch for each riser
    /// is the first
    /// </summary>
    /// <param name="document"></param>
    /// <param name="updatedElementIds"></param>
    /// <param name="updatedBranchElementIds"></param>
    /// <returns></returns>
    private List<(MEPCurve riser, MEPCurve branch, Connector, Connector)> GetIntersectingCurves(Document document, List<ElementId> updatedElementIds, List<ElementId> updatedBranchElementIds)
    {
        // Fittings among the updated ids are dropped, leaving only curves on both sides.
        List<MEPCurve> verticalCurves = updatedElementIds.Select(document.GetElement).OfType<MEPCurve>().ToList();
        List<MEPCurve> horizontalCurves = updatedBranchElementIds.Select(document.GetElement).OfType<MEPCurve>().ToList();

        // Solids are computed once per riser and reused for every branch.
        Dictionary<MEPCurve, List<Solid>> verticalSolids = verticalCurves.ToDictionary(riser => riser, riser => riser.GetElementSolids());
        List<(MEPCurve riser, MEPCurve branch, Connector, Connector, double)> closestConnectors = new List<(MEPCurve riser, MEPCurve branch, Connector, Connector, double)>();

        foreach (MEPCurve horizontalCurve in horizontalCurves)
        {
            // The branch is tested through its centre line, bounded by its start and end points.
            Line horizontalLine = Line.CreateBound(horizontalCurve.StartPoint(), horizontalCurve.EndPoint());

            foreach (MEPCurve verticalCurve in verticalCurves)
            {
                List<Solid> verticalCurveSolids = verticalSolids[verticalCurve];

                // Find all intersecting horizontal branches & the closest connectors(if any)
                if (verticalCurveSolids.Count != 0 && verticalCurveSolids.HasSolidCurveIntersection(horizontalLine))
                {
                    // Only a branch whose centre line hits a riser solid gets its closest
                    // connector pair computed.
                    var result = GetClosestConnectors(verticalCurve, horizontalCurve);

                    if (result != null)
                    {
                        closestConnectors.Add((verticalCurve, horizontalCurve, result.Value.Item1, result.Value.Item2, result.Value.Item3));
                    }
                }
            }
        }

            // Grouping by branch keeps one riser per branch, the pair with the smallest connector
            // distance. For example, a branch crossing two risers at distances 0.3 and 1.2 is
            // joined only to the first.
            return closestConnectors.GroupBy(x => x.branch.Id)          // group by branch
    .Select(g => g.OrderBy(x => x.Item5).First()) // choose closest connectors
    .Select(x => (x.riser, x.branch, x.Item3, x.Item4)) // remove 'distance' from result
    .ToList();
    }

    #endregion
    
    /// <summary>
    /// Prepare the whole network by removing all the connections between existing and other elements.
    /// Existing fittings are deleted so that old connections are not restored.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="existingElements"></param>
    private void PrepareExistingNetwork(Document document, List<Element> existingElements)
    {
        // A set of the ids gives fast membership tests in both loops below.
        var existingElementsIds = existingElements.Select(x => x.Id).ToHashSet();
        
        var existingCurves = existingElements.OfType<MEPCurve>();
        foreach (var existingCurve in existingCurves)
        {
            // Disconnect curves's connected fittings or terminals
            foreach (var connector in existingCurve.Connectors())
            {
                // Links between two earlier imported elements are left alone, and only links to
                // outside elements are cut.
                if (connector.IsConnected)
                {
                    var neighbourConnector = connector.NeighbourConnector();
                    if (neighbourConnector is not null
                        && !existingElementsIds.Contains(neighbourConnector.Owner.Id))
                    {
                        // Reserved neighbours are only reported, others are disconnected
                        if(!document.PermissionToEditElement(neighbourConnector.Owner.Id, out var editor))
                        {
                            // A reserved neighbour stays connected and is reported as an error,
                            // and the import goes on.
                            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserNeighbourReserved + ": " + editor, neighbourConnector.Owner);
                        }
                        else
                        {
                            // Each cut link is also reported as a warning naming the outside
                            // element.
                            connector.DisconnectFrom(neighbourConnector);
                        
                            _reportService.AddMessage(ResultType.Warning, Resources.Localizations.Error_RiserDisconnected, neighbourConnector.Owner);
                        }
                    }
                }
            }
        }

        // Collect and delete all fittings last
        var fittingsToDelete = new List<ElementId>();
        // Fittings are collected after every curve link has been handled.
        var existingFittings = existingElements.OfType<FamilyInstance>();
        foreach (var existingFitting in existingFittings)
        {
            // A reserved fitting is reported and kept, and it stays connected to its curves.
            if (!document.PermissionToEditElement(existingFitting.Id, out var editor))
            {
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserFittingReserved + ": " + editor, existingFitting);
                continue;
            }
            
            // Report neighbours that will be disconnected when the fitting is deleted
            foreach (var connector in existingFitting.EndConnectors())
            {
                // Only warnings are added here; deleting the fitting is what breaks these links.
                if (connector.IsConnected)
                {
                    var neighbourConnector = connector.NeighbourConnector();
                    if (neighbourConnector is not null
                        && !existingElementsIds.Contains(neighbourConnector.Owner.Id))
                    {
                        _reportService.AddMessage(ResultType.Warning, Resources.Localizations.Error_RiserDisconnected, neighbourConnector.Owner);
                    }
                }
            }
            
            // The fitting is only collected here and is deleted later in one batch.
            fittingsToDelete.Add(existingFitting.Id);
        }

        if (fittingsToDelete.Count > 0)
        {
            // One batch delete removes every editable earlier fitting.
            document.Delete(fittingsToDelete);
        }
    }

    #region Ducts

    /// <summary>
    /// Creates and updates ducts and fittings.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="segments"></param>
    /// <param name="fittings"></param>
    /// <param name="circTypeId"></param>
    /// <param name="rectTypeId"></param>
    /// <param name="systemTypeId"></param>
    /// <param name="insuSerieId"></param>
    /// <param name="insuThickness"></param>
    /// <param name="updatedElements"></param>
    /// <returns></returns>
    private bool CreateDuctsAndFittings(Document document, List<McVentSegment> segments, List<McVentFitting> fittings, ElementId circTypeId, ElementId rectTypeId, ElementId systemTypeId, ElementId insuSerieId, double insuThickness, Dictionary<ElementId, string> updatedElements)
    {
        bool success = true;

        // Ducts come first, because CreateDuctBend snaps to the connectors of ducts already
        // recorded in updatedElements.
        foreach (var segment in segments)
        {
            if (!CreateAndUpdateDuct(document, segment, circTypeId, rectTypeId, systemTypeId, insuSerieId, insuThickness, updatedElements))
            {
                success = false;
            }
        }

        // Each fitting is handled even after a duct failure, and the combined result is false when
        // any step failed.
        foreach (var fitting in fittings)
        {
            if (!CreateDuctFitting(document, fitting, insuSerieId, insuThickness, updatedElements))
            {
                success = false;
            }
        }

        return success;
    }

    /// <summary>
    /// Creates and updates duct segment.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="segment"></param>
    /// <param name="circTypeId"></param>
    /// <param name="rectTypeId"></param>
    /// <param name="systemTypeId"></param>
    /// <param name="insuSerieId"></param>
    /// <param name="insuThickness"></param>
    /// <param name="updatedElements"></param>
    /// <returns></returns>
    private bool CreateAndUpdateDuct(Document document, McVentSegment segment, ElementId circTypeId, ElementId rectTypeId, ElementId systemTypeId, ElementId insuSerieId, double insuThickness, Dictionary<ElementId, string> updatedElements)
    {
        // Get design model storey
        BuildingStoreyData storey = _levelService.GetDesignModelStoreyById(document, segment.StoreyId);

        // Abort all if storey is invalid
        if (storey?.Level == null)
        {
            // A segment whose storey has no Revit level is reported and returns false.
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ElementsStoreyMissing);
            return false;
        }

        // The size is the first non-null port size.
        var size = segment.Ports?.Select(x => x.Size)?.FirstOrDefault(x => x != null); 

        // Abort if element doesn't have connection ports or enough info to create a new duct
        if (segment.Position?.Point is null || size is null || !(size.IsRound || size.IsRectangular) || segment.Dimensions?.Length is null)
        {
            // Segments lacking a position, a round or rectangular size, or a length are reported
            // and return false.
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserCreationFailed);
            return false;
        }

        // Convert and set locations
        XYZ ventOrigin = segment.Position.Point.CreateTransformedXYZ(UnitTypeId.Millimeters);

        // Set z-coordinates to match storey elevation
        XYZ startPoint = new XYZ(ventOrigin.X, ventOrigin.Y, ventOrigin.Z + storey.Level.ProjectElevation);

        // Convert and set direction
        XYZ axisDirection = (segment.Position?.Direction ?? new GmPoint(1, 0, 0)).CreateTransformedVector().Normalize();

        // Convert length to feets
        var length = segment.Dimensions.Length.Value;
        // The end is the start point plus the unit direction times the length. For example,
        // direction (1,0,0) and length 3048 mm give an end 10 ft along X. Unlike risers, the
        // server Z is kept and added to the level's elevation.
        var length_ft = RevitUnitUtils.ConvertToInternalUnits(length, UnitTypeId.Millimeters);

        var curveData = new MepCurveData
        {
            EntityId = segment.EntityId,
            Size = size,
            StartPoint = startPoint,
            EndPoint = startPoint.Add(axisDirection.Multiply(length_ft)),
            LevelId = storey.Level.Id,
            SerieId = size.IsRound ? circTypeId : rectTypeId,
            SystemTypeId = systemTypeId,
            AngleInXyPlane = segment.Position?.AngleInXyPlane,
            InsulationSerieId = insuSerieId,
            InsulationThickness = insuThickness,
            ExistingCurve = GetExistingMepCurve(document, segment.EntityId)
        };

        // The existing curve found by entity id is updated in place; without one, a new duct is
        // created.
        bool success = CreateAndUpdateMepCurve(document, curveData, updatedElements, out _);

        return success;
    }

    /// <summary>
    /// Returns the earlier imported duct or pipe with the given entity id, or null. The discipline
    /// at first call decides which kind is scanned, and a later duplicate guid overwrites an
    /// earlier one in the map.
    /// </summary>
    private MEPCurve GetExistingMepCurve(Document document, string entityId)
    {
        if (_mepCurvesByEntityId is null)
        {
            _mepCurvesByEntityId = new Dictionary<string, MEPCurve>();

            var existingElements =
                _disciplineId == DisciplineId.Ventilation
                    ? _revitMepCurveService.GetRevitDucts(document).Cast<MEPCurve>() :
                    _revitMepCurveService.GetRevitPipes(document).Cast<MEPCurve>();

            foreach (var existingCurve in existingElements)
            {
                var dataStorage = new MC3DataStorage(existingCurve);
                if (!dataStorage.IsEmpty && !string.IsNullOrEmpty(dataStorage.MC3Guid))
                {
                    _mepCurvesByEntityId[dataStorage.MC3Guid] = existingCurve;
                }
            }
        }

        // An unknown entity id gives null, and a new curve is then created.
        return !_mepCurvesByEntityId.TryGetValue(entityId, out var mepCurve) ? null : mepCurve;
    }

    /// <summary>
    /// Creates and updates duct fittings.
    /// Currently, only bends are created based on fitting point data.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="fitting"></param>
    /// <param name="insuSerieId"></param>
    /// <param name="insuThickness"></param>
    /// <param name="updatedElements"></param>
    /// <returns></returns>
    private bool CreateDuctFitting(Document document, McVentFitting fitting, ElementId insuSerieId, double insuThickness, Dictionary<ElementId, string> updatedElements)
    {
        // Other fitting types are skipped
        switch (fitting.ServiceFuctionId)
        {
            // Only bends create an element. Branch, reducer and unlisted function ids return true
            // without creating anything, so they never count as failures.
            case "NWP_BEND":
                return CreateDuctBend(document, fitting, insuSerieId, insuThickness, updatedElements);
            case "NWP_BRT":
                return true;
            case "NWP_BRX":
                return true;
            case "NWP_BRY":
                return true;
            case "NWP_BRN":
                return true;
            case "NWP_RED":
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// Creates and updates duct bend.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="fitting"></param>
    /// <param name="insuSerieId"></param>
    /// <param name="insuThickness"></param>
    /// <param name="updatedElements"></param>
    /// <returns></returns>
    private bool CreateDuctBend(Document document, McVentFitting fitting, ElementId insuSerieId, double insuThickness, Dictionary<ElementId, string> updatedElements)
    {
        // Get design model storey
        BuildingStoreyData storey = _levelService.GetDesignModelStoreyById(document, fitting.StoreyId);

        // Abort all if storey is invalid
        if (storey?.Level == null)
        {
            // A fitting whose storey has no Revit level is reported and returns false.
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ElementsStoreyMissing);
            return false;
        }

        // Abort if element doesn't have connection ports, position info or enough info to create new duct bend
        if (fitting.Position?.Point is null)
        {
            // A bend needs a position for its origin.
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserBendCreationFailed);
            return false;
        }

        // The first port with a position marks where the bend's second leg ends.
        var port = fitting.Ports?.FirstOrDefault(x => x.Position?.Point != null);
        if (port == null) 
        {
            // Without a positioned port, the bend's second leg cannot be located.
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserBendCreationFailed);
            return false;
        }

        // Convert and set direction
        GmPoint direction = fitting.Position.Direction == null ? new GmPoint(1, 0, 0) : fitting.Position.Direction;
        // A missing direction defaults to the X axis.
        XYZ bendDirection = direction.CreateTransformedVector().Normalize();

        // Convert and set locations
        XYZ bendOrigin = fitting.Position.Point.CreateTransformedXYZ(UnitTypeId.Millimeters);

        // Set z-coordinates to match storey elevation
        XYZ startPoint = new XYZ(bendOrigin.X, bendOrigin.Y, bendOrigin.Z + storey.Level.ProjectElevation);

        // The up vector defaults to Z, and together with the direction it forms the bend's local
        // frame.
        GmPoint upVector = fitting.Position.UpDirection == null ? new GmPoint(0, 0, 1) : fitting.Position.UpDirection;
        XYZ verticalUpDirection = upVector.CreateTransformedVector().Normalize();

        // Compute a transformation matrix containing all of the bend's orientation information
        Transform transform = Transform.Identity;
        transform.Origin = startPoint;
        transform.BasisX = bendDirection;
        transform.BasisY = verticalUpDirection.CrossProduct(bendDirection).Normalize(); //without normalization, function errs silently later on
        // The frame maps the fitting's local coordinates to model coordinates: X along the bend
        // direction, Z along up, and Y perpendicular to both.
        transform.BasisZ = verticalUpDirection;

        // Convert and set locations
        XYZ portOrigin = port.Position.Point.CreateTransformedXYZ(UnitTypeId.Millimeters);
        // The port position is treated as local to the fitting and is placed by the frame. For
        // example, local (1,0,0) with origin P and direction X gives P + (1,0,0).
        XYZ portLocation = transform.OfPoint(portOrigin);
        // Both points must coincide, within 0.0001, with end connectors of ducts created earlier
        // in this run.
        Connector fittingConnector = FindDuctConnectorAt(document, updatedElements, startPoint);
        Connector portConnector = FindDuctConnectorAt(document, updatedElements, portLocation);

        if (fittingConnector == null || portConnector == null)
        {
            // A missing connector returns false without a report, so an unmatched bend shows up
            // only as a false result.
            return false;
        }

        FamilyInstance bend = null;
        
        try
        {
            // NewElbowFitting joins the two duct ends at the bend's origin and at its port.
            bend = document.Create.NewElbowFitting(fittingConnector, portConnector);
        }
        catch (InvalidOperationException)
        {
            // A failed elbow creation is handled like a null result below.
            bend = null;
        }

        if (bend == null)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserBendCreationFailed, fittingConnector.Owner);
            return false;
        }

        // Insulate bend if needed
        if (insuSerieId != null && !Insulate(document, bend.Id, insuSerieId, insuThickness))
        {
            return false;
        }
        
        // Stamps the bend with the fitting's own entity id, not the riser's.
        SaveCreatedElement(bend, fitting.EntityId, updatedElements);
        return true;
    }

    #endregion

    /// <summary>
    /// Helper for object snapping fitting connector.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="updatedElements"></param>
    /// <param name="position"></param>
    /// <returns></returns>
    private Connector FindDuctConnectorAt(Document document, Dictionary<ElementId, string> updatedElements, XYZ position)
    {
        // Get max one connector at the position to have good connection/overlap
        foreach (ElementId id in updatedElements.Keys)
        {
            // Scans the updated elements in dictionary order and returns the first duct end
            // connector within 0.0001 of the position. The cost grows with the number of updated
            // elements.
            if (document.GetElement(id) is Duct duct)
            {
                var connector = duct.Connectors().Cast<Connector>().Where(x => x.Origin.DistanceTo(position) < 0.0001).FirstOrDefault();

                if (connector != null)
                {
                    return connector;
                }
            }
        }

        // Null when no duct end lies at the position, and the caller then skips the bend.
        return null;
    }

    /// <summary>
    /// Creates and updates MEP curve. Returns true if element was created succesfully.
    /// Curve can be updated to:
    /// - Different serie type -> Change type
    /// - Different level
    /// - Different start and end points -> Move end points
    /// - Different angle for rotation -> Rotate element
    /// - Different size, and for ducts and pipes a different insulation serie type and thickness.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="curveData"></param>
    /// <param name="updatedElements"></param>
    /// <param name="mepCurve"></param>
    /// <returns></returns>
    private bool CreateAndUpdateMepCurve(Document document, MepCurveData curveData, Dictionary<ElementId, string> updatedElements, out MEPCurve mepCurve)
    {
        // Insulation problems only clear this flag, while other problems return false at once.
        bool success = true;
        // Cable trays get no system type, no round branch and no insulation.
        bool isCableTray = _disciplineId == DisciplineId.Electrical;
        mepCurve = null;

        // Updating logic
        MEPCurve existingCurve = curveData.ExistingCurve;
        var existingCurveFound = existingCurve != null;

        // Get Revit curve serie data
        MepCurveSerieData mepCurveSerieData;

        // The selected type must resolve to series data, which provides the valid sizes and the
        // name for messages.
        if (!_revitMepCurveService.GetCurveSerieData(document, curveData.SerieId, out mepCurveSerieData) || mepCurveSerieData == null)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserCurveSerieNotFound);
            return false;
        }

        // Abort if size isn't one of the valid sizes 
        if (!mepCurveSerieData.IsValidSize(curveData.Size))
        {
            // An invalid size is reported with the discipline's message, the series name and the
            // size, and the curve type is attached to the report.
            _reportService.AddMessage(ResultType.Error, (isCableTray ? Resources.Localizations.Error_RiserInvalidCableTraySize : _disciplineId == DisciplineId.Ventilation ? Resources.Localizations.Error_RiserInvalidDuctSize : Resources.Localizations.Error_RiserInvalidPipeSize) + ": " + mepCurveSerieData.Name + " / " + curveData.Size.ToString(), mepCurveSerieData.CurveType);

            return false;
        }

        // Both ends come from the caller, already in Revit units.
        XYZ startPoint = curveData.StartPoint;
        XYZ endPoint = curveData.EndPoint;

        if (existingCurveFound)
        {
            if (existingCurve == null) return false;

            // Skip if element is reserved
            if (!document.PermissionToEditElement(existingCurve.Id, out var editor))
            {
                // A reserved existing curve is reported with the editor's name and left untouched.
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserReserved + ": " + editor, existingCurve);
                return false;
            }

            // Update curve type if needed
            if (existingCurve.GetTypeId() != curveData.SerieId)
            {
                // The type is changed only when it differs, so an unchanged curve keeps its type.
                existingCurve.ChangeTypeId(curveData.SerieId);
            }

            // Update level if needed
            existingCurve.SetElementIdParameter(BuiltInParameter.RBS_START_LEVEL_PARAM, curveData.LevelId);

            // Update start and end points
            var existingStart = existingCurve.StartConnector();
            // Both end connectors are needed to move the curve.
            var existingEnd = existingCurve.EndConnector();

            if (existingStart == null || existingEnd == null)
            {
                return false;
            }

            // Ends are moved only when the curve matches the new points in neither orientation,
            // within 0.0001. For example, an existing curve from B to A matching new points A to B
            // counts as unchanged and is not touched.
            if ((existingStart.Origin.DistanceTo(startPoint) > 0.0001 || existingEnd.Origin.DistanceTo(endPoint) > 0.0001)
                && (existingStart.Origin.DistanceTo(endPoint) > 0.0001 || existingEnd.Origin.DistanceTo(startPoint) > 0.0001))
            {
                document.Regenerate(); //Previous deleted duct types might mess up connection origin logic if not regenerated first

                // Keep the curve direction closest to the existing one
                if (existingStart.Origin.DistanceTo(startPoint) < existingStart.Origin.DistanceTo(endPoint)) 
                {
                    // Of the two ways to assign the new points, the one that keeps the start
                    // nearest its old position is used, so the curve's direction stays close to
                    // the existing one.
                    existingStart.Origin = startPoint;
                    existingEnd.Origin = endPoint;
                }   
                else
                {
                    existingStart.Origin = endPoint;
                    existingEnd.Origin = startPoint;
                }
            }
        }
        else
        {
            if (isCableTray)
            {
                try
                {
                    // New trays need no system type; the catches below report cases that Revit
                    // rejects.
                    existingCurve = Autodesk.Revit.DB.Electrical.CableTray.Create(document, curveData.SerieId, startPoint, endPoint, curveData.LevelId);
                }
                catch (ArgumentException)
                {
                    // This can happen if the selected family type for cable tray can't have that angle, etc.
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_CableTrayCreationFailed);
                    return false;
                }
                catch (InvalidOperationException)
                {
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_CableTrayCreationFailed);
                    return false;
                }
            }
            else
            {
                // A new duct or pipe cannot be made without a system type; an existing curve is
                // updated without one.
                if (curveData.SystemTypeId == null)
                {
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserMissingSystem);
                    return false;
                }

                try
                {
                    // The discipline decides whether Duct.Create or Pipe.Create is called, with
                    // the same arguments for both.
                    if (_disciplineId == DisciplineId.Ventilation)
                        existingCurve = Duct.Create(document, curveData.SystemTypeId, curveData.SerieId, curveData.LevelId, startPoint, endPoint);
                    else
                        existingCurve = Pipe.Create(document, curveData.SystemTypeId, curveData.SerieId, curveData.LevelId, startPoint, endPoint);
                }
                catch (ArgumentException)
                {
                    // This can happen if the selected family type for system/duct isn't the right one, such as SA/EA type with return air type duct
                    _reportService.AddMessage(ResultType.Error, (_disciplineId == DisciplineId.Ventilation ? Resources.Localizations.Error_DuctCreationFailed : Resources.Localizations.Error_PipeCreationFailed));
                    return false;
                }
                catch (InvalidOperationException)
                {
                    _reportService.AddMessage(ResultType.Error, (_disciplineId == DisciplineId.Ventilation ? Resources.Localizations.Error_DuctCreationFailed : Resources.Localizations.Error_PipeCreationFailed));
                    return false;
                }
            }
        }

        // Update angle if needed
        // This should be done before anything connects to curve like insulation
        if (curveData.AngleInXyPlane.HasValue)
        {
            // The current angle, in degrees, is measured from the Y axis to the curve's normal
            // about its own direction, and the curve is rotated by the difference. For example, a
            // target of 90 and a current angle of 30 rotate it by 60 degrees.
            double currentAngle = XYZ.BasisY.AngleOnPlaneTo(existingCurve.Normal(), existingCurve.Direction()) * (180 / Math.PI);

            if (!existingCurve.LocationRotate(curveData.AngleInXyPlane.Value - currentAngle))
            {
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserRotate, existingCurve);
                return false;
            }
        }
        else if (curveData.UpDirection != null && !existingCurve.LocationRotate(curveData.UpDirection))
        {
            // Without an angle, an up vector, which only cable trays set, rotates the curve to
            // face that direction.
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserRotate, existingCurve);
            return false;
        }

        if (isCableTray)
        {
            // Tray width and height come from the size in millimetres.
            existingCurve.SetDoubleParameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, (double)curveData.Size.Width.Value, UnitTypeId.Millimeters);
            existingCurve.SetDoubleParameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, (double)curveData.Size.Height.Value, UnitTypeId.Millimeters);
        }
        else
        {
            if (curveData.Size.IsRound)
            {
                // Round ducts and pipes have diameter defined
                BuiltInParameter diameterParameter = existingCurve is Duct ? BuiltInParameter.RBS_CURVE_DIAMETER_PARAM : BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
                // Ducts and pipes use different built-in diameter parameters.
                existingCurve.SetDoubleParameter(diameterParameter, (double)curveData.Size.Diameter.Value, UnitTypeId.Millimeters);
            }
            else
            {
                // This is for rectangular ducts
                existingCurve.SetDoubleParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, (double)curveData.Size.Width.Value, UnitTypeId.Millimeters);
                // Every size that is not round is written as width and height.
                existingCurve.SetDoubleParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, (double)curveData.Size.Height.Value, UnitTypeId.Millimeters);
            }

            // Insulation is applied after the size is set, and a failure marks the result false
            // while the curve is still recorded.
            if (!Insulate(document, existingCurve.Id, curveData.InsulationSerieId, curveData.InsulationThickness))
            {
                success = false;
            }
        }

        // Save created element
        SaveCreatedElement(existingCurve, curveData.EntityId, updatedElements);
        // Keeps the entity id cache current, so later lookups in the run find this curve.
        if (_mepCurvesByEntityId is not null)
        {
            _mepCurvesByEntityId[curveData.EntityId] = existingCurve;
        }

        if (!updatedElements.ContainsKey(existingCurve.Id))
        {
            updatedElements.Add(existingCurve.Id, curveData.EntityId);
        }

        // The created or updated curve is returned even when only insulation failed.
        mepCurve = existingCurve;

        return success;
    }

    #region Cable trays

    /// <summary>
    /// Creates and updates cable trays.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="mcCableTrays"></param>
    /// <param name="vm"></param>
    /// <param name="transaction"></param>
    /// <param name="updatedElements"></param>
    /// <returns></returns>
    private bool CreateAndUpdateCableTrays(Document document, List<McCableTraySegment> mcCableTrays, ImportCableTraysWindowVM vm, Transaction transaction, out Dictionary<ElementId, string> updatedElements)
    {
        // A failure marks the result false, and the remaining trays are still processed.
        bool success = true;
        updatedElements = new Dictionary<ElementId, string>();

        // Get already existing elements from Revit
        GetExistingCableTrays(document, out _cableTrays);

        //Create a new cable tray from each MC id
        foreach (var mcCableTray in mcCableTrays)
        {
            // Skip cable trays without position or dimensions
            if (mcCableTray?.Position?.Point is null || mcCableTray.Dimensions is null)
            {
                // Segments without a position or dimensions are skipped without a report.
                continue;
            }

            // Get design model storey
            BuildingStoreyData storey = _levelService.GetDesignModelStoreyById(document, mcCableTray.StoreyId);

            // Abort all if storey is invalid
            if (storey?.Level == null)
            {
                // A tray whose storey has no Revit level is reported and skipped.
                _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ElementsStoreyMissing);
                success = false;
                continue;
            }

            #region Get user settings

            // Get matching series
            string serieName = string.Empty;
            string matchingSerieName;

            // The segment's SeriesId is resolved to the series name shown in the window. An
            // unknown id leaves serieName null, and the tray is skipped quietly.
            serieName = _cableTraySeriesById.TryGetValue(mcCableTray.SeriesId, out matchingSerieName) ? matchingSerieName : null;

            if (!string.IsNullOrEmpty(serieName))
            {
                // The view model is expected to hold every series name that was listed; the
                // indexer throws KeyNotFoundException otherwise.
                var typeId = vm.SelectedCableTraySeriesIds[serieName];

                // The size is taken from the first port only.
                var size = mcCableTray.Ports?.FirstOrDefault()?.Size;
                if (size == null)
                {
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserCreationFailed);
                    success = false;
                    continue;
                }

                #region Create 

                // Convert and set locations
                var length = mcCableTray.Dimensions?.Length;
                // A missing length counts as 0.
                var length_ft = RevitUnitUtils.ConvertToInternalUnits(length ?? 0, UnitTypeId.Millimeters);

                XYZ transformedOrigin = mcCableTray.Position.Point.CreateTransformedXYZ(UnitTypeId.Millimeters);

                // Set z-coordinates to match storey elevation
                XYZ startPoint = new XYZ(transformedOrigin.X, transformedOrigin.Y, storey.Level.ProjectElevation + transformedOrigin.Z);
                // Trays are laid out vertically from the level's elevation plus the server Z,
                // rising by their length. For example, level 0, Z 1000 mm and length 2000 mm give
                // a tray from about 3.281 ft to about 9.843 ft.
                XYZ endPoint = new XYZ(transformedOrigin.X, transformedOrigin.Y, storey.Level.ProjectElevation + transformedOrigin.Z + length_ft);

                // Set curveData
                var curveData = new MepCurveData
                {
                    EntityId = mcCableTray.EntityId,
                    Size = size,
                    StartPoint = startPoint,
                    EndPoint = endPoint,
                    LevelId = storey.Level.Id,
                    SerieId = typeId,
                    UpDirection = mcCableTray.Position?.UpDirection != null ? mcCableTray.Position.UpDirection.CreateTransformedVector() : null,
                    ExistingCurve = GetExistingCableTray(document, mcCableTray)
                };

                // An existing tray found by entity id and nearest bottom end is updated in place.
                if (!CreateAndUpdateMepCurve(document, curveData, updatedElements, out _))
                {
                    success = false;
                    continue;
                }

                #endregion
            }

            #endregion
        }

        // Regenerate so that moved and new trays report their final connector positions before
        // overlap detection.
        document.Regenerate();
        ConnectOverlappingRisers(document, updatedElements, transaction);

        return success;
    }

    #endregion

    /// <summary>
    /// Insulates MEPCurve or Fitting.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="elemId"></param>
    /// <param name="insuSerieId"></param>
    /// <param name="insuThickness"></param>
    /// <returns></returns>
    private bool Insulate(Document document, ElementId elemId, ElementId insuSerieId, double insuThickness)
    {
        // An id that no longer resolves gives false.
        var element = document.GetElement(elemId);

        if (element == null)
        {
            return false;
        }

        try
        {
            // Remove old insulation if it exists (Updating MEPCurve)
            var insulations = InsulationLiningBase.GetInsulationIds(document, elemId);

            // Only the first insulation element is considered; it is updated to the new type and
            // thickness, or deleted when no insulation is wanted.
            if (insulations != null && insulations.Count > 0)
            {
                if (document.GetElement(insulations.FirstOrDefault()) is InsulationLiningBase insulation)
                {
                    // Skip if element is reserved
                    if (!document.PermissionToEditElement(insulation.Id, out var editor))
                    {
                        // Reserved insulation is only warned about, and the method still returns
                        // true.
                        _reportService.AddMessage(ResultType.Warning, Resources.Localizations.Error_InsulationReserved + ": " + editor, insulation);
                    }
                    else
                    {
                        // A null type id means the element should no longer be insulated.
                        if (insuSerieId == null) // Insulation is no more needed
                        {
                            document.Delete(insulation.Id);
                        }
                        else
                        {
                            // Type and thickness are changed only when they differ.
                            if (insulation.GetTypeId() != insuSerieId)
                            {
                                insulation.ChangeTypeId(insuSerieId);
                            }
                            if (insulation.Thickness != insuThickness)
                            {
                                insulation.Thickness = insuThickness;
                            }
                        }
                    }
                }
            }
            else if (insuSerieId != null)
            {
                // Create insulation (New MEPCurve / previously not insulated MEPCurve or fitting)
                switch (element.Category?.BuiltInCategory)
                {
                    // New insulation is created only for duct and pipe curves and fittings;
                    // elements of any other category get none.
                    case BuiltInCategory.OST_DuctCurves:
                    case BuiltInCategory.OST_DuctFitting:
                        DuctInsulation.Create(document, elemId, insuSerieId, insuThickness);
                        break;
                    case BuiltInCategory.OST_PipeCurves:
                    case BuiltInCategory.OST_PipeFitting:
                        PipeInsulation.Create(document, elemId, insuSerieId, insuThickness);
                        break;
                }
            }
        }
        catch (ArgumentException)
        {
            // A Revit argument or operation error from insulation is reported for the element, and
            // false is returned.
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserInsulationFailed, element);
            return false;
        }
        catch (InvalidOperationException)
        {
            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserInsulationFailed, element);
            return false;
        }

        return true;
    }

    #region Risers old IDs

    /// <summary>
    /// Returns all the old risers from document.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="supplyRisers"></param>
    /// <param name="returnRisers"></param>
    private void GetExistingRisers(Document document, out Dictionary<string, List<ElementId>> supplyRisers, out Dictionary<string, List<ElementId>> returnRisers)
    {
        // Both maps start empty, so a document without earlier imports gives empty maps rather
        // than null.
        supplyRisers = new Dictionary<string, List<ElementId>>();
        returnRisers = new Dictionary<string, List<ElementId>>();

        // Get old elements from view and add them into dictionaries with TORLENIX guid as key and list of id's as values
        List<Element> elements = new List<Element>();

        // Get correct element categories for discipline
        if (_disciplineId == DisciplineId.Ventilation)
        {
            // The same element sets are gathered as in ImportRisers, split by discipline.
            elements.AddRange(_revitMepCurveService.GetRevitDucts(document).Cast<Element>());
            elements.AddRange(_revitMepCurveService.GetRevitDuctFittings(document).Cast<Element>());
        }
        else
        {
            elements.AddRange(_revitMepCurveService.GetRevitPipes(document).Cast<Element>());
            elements.AddRange(_revitMepCurveService.GetRevitPipeFittings(document).Cast<Element>());
        }

        // Add values (id) to dictionary with correct system classification key (supply/return)
        foreach (var element in elements)
        {
            // Element's identifier
            MC3DataStorage dataStorage = new MC3DataStorage(element);

            // Only dimport elements with TORLENIX data
            if (!dataStorage.IsEmpty && !string.IsNullOrEmpty(dataStorage.MC3Guid))
            {
                // The system decides whether an element goes into the supply map or the return
                // map.
                MEPSystem system = null;

                // Element's system
                if (element is Duct)
                {
                    system = (element as Duct).MEPSystem;
                }
                else if (element is Pipe)
                {
                    system = (element as Pipe).MEPSystem;
                }
                else if (element is FamilyInstance)
                {
                    // For fittings, the system is taken from the first mechanical end connector.
                    system = (element as FamilyInstance).EndConnectorsMechanical()?.FirstOrDefault()?.MEPSystem;
                }

                // Element's system type
                if (system != null)
                {
                    // Elements without a system type go into neither map, so neither
                    // GetExistingRiser nor DeleteObsoleteElements sees them.
                    MEPSystemType systemType = document.GetElement(system.GetTypeId()) as MEPSystemType;

                    if (systemType != null)
                    {
                        // Dictionary key reflects TORLENIX riser's service id -> Supply or return
                        if (systemType.SystemClassification == MEPSystemClassification.SupplyAir
                            || systemType.SystemClassification == MEPSystemClassification.SupplyHydronic)
                        {
                            // Several elements may share one guid, for example the segments of a
                            // riser, so each key holds a list.
                            if (supplyRisers.ContainsKey(dataStorage.MC3Guid))
                            {
                                supplyRisers[dataStorage.MC3Guid].Add(element.Id);
                            }
                            else
                            {
                                supplyRisers.Add(dataStorage.MC3Guid, new List<ElementId> { element.Id });
                            }
                        }
                        else if (systemType.SystemClassification == MEPSystemClassification.ReturnAir
                                 || systemType.SystemClassification == MEPSystemClassification.ReturnHydronic)
                        {
                            // Return air and return hydronic elements are grouped under their guid
                            // in the return map in the same way.
                            if (returnRisers.ContainsKey(dataStorage.MC3Guid))
                            {
                                returnRisers[dataStorage.MC3Guid].Add(element.Id);
                            }
                            else
                            {
                                returnRisers.Add(dataStorage.MC3Guid, new List<ElementId> { element.Id });
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns all the old cable trays from document.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="cableTrays"></param>
    private void GetExistingCableTrays(Document document, out Dictionary<string, List<ElementId>> cableTrays)
    {
        // Starts empty, so a document without earlier tray imports gives an empty map.
        cableTrays = new Dictionary<string, List<ElementId>>();

        // Get old elements from view and add them into dictionaries with TORLENIX guid as key and list of id's as values
        List<Element> elements = new List<Element>();

        // Get correct element categories for discipline
        elements.AddRange(_revitMepCurveService.GetRevitCableTrays(document).Cast<Element>());
        // Fittings are added too; GetExistingCableTray filters them out, but the deletion sweep
        // includes them.
        elements.AddRange(_revitMepCurveService.GetRevitCableTrayFittings(document).Cast<Element>());

        // Add values (id) to dictionary with TORLENIX guid as key
        foreach (var element in elements)
        {
            // Element's identifier
            MC3DataStorage dataStorage = new MC3DataStorage(element);

            // Only dimport elements with TORLENIX data
            if (!dataStorage.IsEmpty && !string.IsNullOrEmpty(dataStorage.MC3Guid))
            {
                // Several trays may share one guid, and each element id is added to that guid's
                // list.
                if (cableTrays.ContainsKey(dataStorage.MC3Guid))
                {
                    cableTrays[dataStorage.MC3Guid].Add(element.Id);
                }
                else
                {
                    cableTrays.Add(dataStorage.MC3Guid, new List<ElementId> { element.Id });
                }
            }
        }
    }

    /// <summary>
    /// Returns full list of existing element id's either for risers or cable trays.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="cableTrays"></param>
    private List<ElementId> GetExistingIds(Document document, bool cableTrays)
    {
        // Returns all ids, flattened from the cache selected by the flag.
        List<ElementId> existingIds = new List<ElementId>();

        if (!cableTrays)
        {
            // Reuses the cached riser maps when they are already filled; otherwise they are built
            // here.
            if (_supplyRisers == null || _returnRisers == null)
            {
                GetExistingRisers(document, out _supplyRisers, out _returnRisers);
            }

            // Supply ids come first, then return ids. An element is in only one of the two maps,
            // since its classification picks the map.
            return _supplyRisers.Values.SelectMany(x => x).Concat(_returnRisers.Values.SelectMany(x => x)).ToList();
        }

        if (_cableTrays == null)
        {
            GetExistingCableTrays(document, out _cableTrays);
        }

        // Flattens all tray and tray fitting ids kept in the cache.
        return _cableTrays.Values.SelectMany(x => x).ToList();
    }

    #endregion

    /// <summary>
    /// Connects curves whose connectors are overlapping, either directly or with union and transition fittings.
    /// Cable tray orientations are corrected after the connection.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="updatedElements"></param>
    /// <param name="transaction"></param>
    private void ConnectOverlappingRisers(Document document, Dictionary<ElementId, string> updatedElements, Transaction transaction)
    {
        // Fittings are collected here and added to updatedElements after the loops, because adding
        // to a dictionary while enumerating it throws InvalidOperationException.
        Dictionary<ElementId, string> createdFittingsWithEntityIds = new Dictionary<ElementId, string>();
        // Stays null for cable trays, which turns off fitting insulation below.
        Dictionary<string, ElementId> insulationTypes = null;

        // Get insulation types by name for insulating created fittings
        if (_disciplineId == DisciplineId.Ventilation)
        {
            // Keyed by type name, matching the insulation type name read in Insulatefitting. A
            // duplicate name would make ToDictionary throw.
            insulationTypes = _revitMepCurveService.GetRevitDuctInsulationSeries(document)
                .ToDictionary(x => x.Name, x => x.Id);
        }
        else if (_disciplineId == DisciplineId.Piping)
        {
            insulationTypes = _revitMepCurveService.GetRevitPipeInsulationSeries(document)
                .ToDictionary(x => x.Name, x => x.Id);
        }

        // Every ordered pair of distinct updated elements is tested, so each pair is seen twice.
        // On the second visit the connectors are already connected, and nothing happens. The cost
        // is quadratic in the number of updated elements.
        foreach (var ductKey in updatedElements)
        {
            foreach (var id in updatedElements.Keys)
            {
                // An element is never paired with itself.
                if (ductKey.Key == id)
                    continue;

                // One of the elements have been deleted or not correctly created
                if (document.GetElement(ductKey.Key) is not MEPCurve first || document.GetElement(id) is null)
                    continue;

                // The second element may be a curve or a fitting, and its connectors are read
                // accordingly.
                ConnectorSet secondEndConnectorSet = null;
                switch (document.GetElement(id))
                {
                    case MEPCurve secondCurve:
                        secondEndConnectorSet = secondCurve?.ConnectorManager.Connectors;
                        break;
                    case FamilyInstance fitting:
                        secondEndConnectorSet = fitting?.MEPModel?.ConnectorManager?.Connectors;
                        break;
                }

                // Elements of any other kind are passed over.
                if (secondEndConnectorSet == null)
                    continue;

                // Check reservation
                string editor = string.Empty;
                // Reservations of either element are reported with the editor's name.
                if (!document.PermissionToEditElement(first.Id, out editor))
                {
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ConnectRiserReserved + ": " + editor, first);
                }

                if (!document.PermissionToEditElement(id, out editor))
                {
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ConnectRiserReserved + ": " + editor, document.GetElement(id));
                }

                // Item1 is the overlapping connector on the first curve and Item2 the one on the
                // second element. Null means no connectors overlap.
                var overlappingConnectors = first.ConnectorManager.Connectors.OverlappingConnectors(secondEndConnectorSet);

                // Skip if there are no overlapping connectors
                if (overlappingConnectors == null)
                    continue;

                // Report if only the other overlapping connector is already connected
                if (!overlappingConnectors.Value.Item1.IsConnected && overlappingConnectors.Value.Item2.IsConnected)
                {
                    // Reported as not connected when only the other element's connector is taken.
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserNotConnected, first);
                }
                else if (!overlappingConnectors.Value.Item1.IsConnected && !overlappingConnectors.Value.Item2.IsConnected)
                {
                    // Second element is a fitting -> connect directly
                    if (document.GetElement(id) is FamilyInstance)
                    {
                        // A fitting connector is joined directly, with no extra fitting.
                        overlappingConnectors.Value.Item1.ConnectTo(overlappingConnectors.Value.Item2);
                    }
                    else
                    {
                        if (document.GetElement(id) is MEPCurve secondMepCurve)
                        {
                            // Get original normal for correcting possible flip on connection phase
                            var originalNormal = first.Normal();
                            // The first curve's type supplies the union and transition fittings of
                            // its routing preferences.
                            var curveType = document.GetElement(first?.GetTypeId()) as MEPCurveType;

                            // Same size -> union, otherwise transition
                            if (overlappingConnectors.Value.Item1.SizeEquals(overlappingConnectors.Value.Item2))
                            {
                                try
                                {
                                    // A tray type without a union is connected directly instead.
                                    if (first is CableTray && curveType?.Union == null)
                                    {
                                        // Cable tray type has no union -> connect directly
                                        overlappingConnectors.Value.Item1.ConnectTo(overlappingConnectors.Value.Item2);
                                    }
                                    else
                                    {
                                        // Equal sizes get a union fitting.
                                        document.Create.NewUnionFitting(overlappingConnectors.Value.Item1, overlappingConnectors.Value.Item2);
                                    }
                                }
                                catch (InvalidOperationException)
                                {
                                    // A failed union is reported against the first curve, and the
                                    // pair is left unconnected.
                                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserUnionFailed, first);
                                }
                                catch (ArgumentException)
                                {
                                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserUnionFailed, first);
                                }
                            }
                            else
                            {
                                try
                                {
                                    // A tray type without a transition is connected directly
                                    // instead.
                                    if (first is CableTray && curveType?.Transition == null)
                                    {
                                        // Cable tray type has no transition -> connect directly
                                        overlappingConnectors.Value.Item1.ConnectTo(overlappingConnectors.Value.Item2);
                                    }
                                    else
                                    {
                                        // Different sizes get a transition fitting.
                                        document.Create.NewTransitionFitting(overlappingConnectors.Value.Item1, overlappingConnectors.Value.Item2);
                                    }
                                }
                                catch (InvalidOperationException)
                                {
                                    // A failed transition is reported against the first curve, and
                                    // the pair is left unconnected.
                                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserTransitionFailed, first);
                                }
                                catch (ArgumentException)
                                {
                                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserTransitionFailed, first);
                                }
                            }

                            // Commit & start
                            transaction.Commit();
                            // The shared transaction is committed and reopened after each
                            // junction, so every union or transition is committed on its own
                            // inside the group; a later rollback of the group still removes it.
                            transaction.Start();

                            // A transition or union might have been created as a FamilyInstance
                            var riserCreatedFitting = overlappingConnectors.Value.Item1.NeighbourElement();
                            // A direct connection leaves a curve as the neighbour, so only a new
                            // fitting is stamped and insulated.
                            if (riserCreatedFitting is FamilyInstance riserFittingObject)
                            {
                                // Connecting trays may flip their orientation, which
                                // CheckAndFixOrientations turns back to the normal taken before
                                // the connection.
                                if (first is CableTray)
                                {
                                    // Restore original orientations of cable trays and fitting
                                    CheckAndFixOrientations(first, secondMepCurve, riserFittingObject, originalNormal);
                                }
                                
                                // For pipes, flanges that Revit placed with the new fitting are
                                // treated like the fitting itself.
                                List<FamilyInstance> insulatableFittings = [riserFittingObject];
                                insulatableFittings.AddRange(FindPipeFlanges(riserFittingObject, overlappingConnectors.Value.Item2));
                                
                                foreach (var fitting in insulatableFittings)
                                {
                                    // The fitting takes the entity id of the first curve, so it
                                    // counts as part of that riser or tray.
                                    createdFittingsWithEntityIds.Add(fitting.Id, ductKey.Value);

                                    // Use the same values as TORLENIX riser id
                                    MC3DataStorage mc3DataStorage = new MC3DataStorage(fitting);
                                    mc3DataStorage.MC3Guid = ductKey.Value;
                                    mc3DataStorage.SaveSettings();
                                    
                                    // Insulate fitting if needed
                                    if (insulationTypes is not null)
                                    {
                                        // Insulation is copied from the first curve only when the
                                        // fitting has none of its own.
                                        Insulatefitting(document, fitting, first, insulationTypes);  
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Add new fittings to dictionary (not within loop)
        foreach (var fitting in createdFittingsWithEntityIds)
        {
            // Entries already in updatedElements keep their existing entity id.
            if (!updatedElements.ContainsKey(fitting.Key))
            {
                updatedElements.Add(fitting.Key, fitting.Value);
            }
        }
    }

    /// <summary>
    /// Turns a tray fitting and both joined trays back to the normal the first tray had before the
    /// connection. Each failed rotation is only warned about.
    /// </summary>
    private void CheckAndFixOrientations(MEPCurve mepCurve, MEPCurve otherMepCurve, FamilyInstance fitting, XYZ originalNormal)
    {
        // Check fitting direction
        if (fitting is not null)
        {
            // The fitting's normal is the cross product of its hand and facing orientations.
            XYZ fittingNormal = fitting.HandOrientation.CrossProduct(fitting.FacingOrientation);

            if (!originalNormal.IsAlmostEqualTo(fittingNormal, 0.0001))
            {
                var spinAxisEndpoints = fitting.EndConnectors();
                
                // Rotate fitting to the original normal direction
                Line spinAxis = Autodesk.Revit.DB.Line.CreateBound(spinAxisEndpoints[0].Origin, spinAxisEndpoints[1].Origin);
                // The fitting is spun about the axis between its first two end connectors, by the
                // angle from the original normal to its current normal, converted to degrees for
                // Rotate.
                double rotationAngle = originalNormal.AngleOnPlaneTo(fittingNormal, spinAxis.Direction);
                if (rotationAngle != 0)
                {
                    if (!fitting.Rotate(spinAxis.Direction, rotationAngle * 180 / Math.PI))
                    {
                        _reportService.AddMessage(ResultType.Warning, Resources.Localizations.Error_RiserRotate, fitting);
                    }
                }
            }
        }

        // Check curves directions
        if (!originalNormal.IsAlmostEqualTo(mepCurve.Normal(), 0.0001))
        {
            // Each tray is rotated back only when its normal differs from the original.
            if (!mepCurve.LocationRotate(originalNormal))
            {
                _reportService.AddMessage(ResultType.Warning, Resources.Localizations.Error_RiserRotate, mepCurve);
            }
        }

        if (!originalNormal.IsAlmostEqualTo(otherMepCurve.Normal(), 0.0001))
        {
            // The second tray gets the same correction as the first.
            if (!otherMepCurve.LocationRotate(originalNormal))
            {
                _reportService.AddMessage(ResultType.Warning, Resources.Localizations.Error_RiserRotate, otherMepCurve);
            }
        }
    }

    /// <summary>
    /// Finds flanges from pipe union/transition elements and returns them in a list.
    /// </summary>
    /// <param name="newFitting"></param>
    /// <param name="secondConnector"></param>
    /// <returns></returns>
    private List<FamilyInstance> FindPipeFlanges(FamilyInstance newFitting, Connector secondConnector)
    {
        // An empty list is returned for anything that is not a pipe flange setup.
        List<FamilyInstance> flanges = new List<FamilyInstance>();

        // Only pipe fittings can have flanges.
        if (newFitting.Category.BuiltInCategory != BuiltInCategory.OST_PipeFitting)
            return flanges;

        // Only flange families
        int partType = newFitting.Symbol.Family.GetIntegerParameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE, 0);
        // Continues only when the new fitting's family part type is PipeFlange.
        if (partType != (int)PartType.PipeFlange)
            return flanges;

        // First flange is connected to the second connector
        var currentElement = secondConnector.NeighbourElement();
        // The first flange is the element next to the second element's overlapping connector.
        if (currentElement is not FamilyInstance firstFlangeObject)
        {
            return flanges;
        }

        flanges.Add(firstFlangeObject);

        // Other flanges are the neighbours of the created fitting
        var otherFittings = newFitting.NeighbourElementsMechanical();
        // Every other family instance next to the new fitting is also treated as a flange.
        foreach(var element in otherFittings)
        {
            if (element is FamilyInstance flangeObject && flangeObject.Id != firstFlangeObject.Id)
            {
                flanges.Add(flangeObject);
            }
        }

        return flanges;
    }

    /// <summary>
    /// Applies insulation of the curve to the fitting if the fitting has no insulation type.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="fitting"></param>
    /// <param name="mepCurve"></param>
    /// <param name="insulationTypes"></param>
    private void Insulatefitting(Document document, FamilyInstance fitting, MEPCurve mepCurve, Dictionary<string, ElementId> insulationTypes)
    {
        // The fitting's insulation reference is read as a type name and matched against
        // insulationTypes, which is keyed by name.
        string typeId = fitting.GetStringParameter(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, string.Empty);
        if (string.IsNullOrEmpty(typeId))
        {
            // Type and thickness are taken from the curve when the fitting has none.
            typeId = mepCurve.GetStringParameter(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, string.Empty);
            double insulationThickness = mepCurve.GetDoubleParameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS, 0);

            // A name with no matching Revit insulation type leaves the fitting bare.
            if (!string.IsNullOrEmpty(typeId) && insulationTypes.TryGetValue(typeId, out var insuType))
            {
                try
                {
                    // Duct fittings get duct insulation, and every other fitting gets pipe
                    // insulation.
                    if (fitting.Category.BuiltInCategory == BuiltInCategory.OST_DuctFitting)
                    {
                        DuctInsulation.Create(document, fitting.Id, insuType, insulationThickness);
                    }
                    else
                    {
                        PipeInsulation.Create(document, fitting.Id, insuType, insulationThickness);
                    }
                }
                catch (ArgumentException)
                {
                    // A failure is reported against the fitting, and the connection work goes on.
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserFittingInsulationFailed, fitting);
                }
                catch (InvalidOperationException)
                {
                    _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_RiserFittingInsulationFailed, fitting);
                }
            }
        }
    }

    /// <summary>
    /// Deletes obsolete elements from current transaction.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="updatedElement"></param>
    /// <param name="cableTrays"></param>
    private void DeleteObsoleteElements(Document document, Dictionary<ElementId, string> updatedElement, bool cableTrays)
    {
        // Get elements that existed before the import
        List<ElementId> existingIds = GetExistingIds(document, cableTrays);

        // Remove obsolete elements from Revit that are not imported again
        foreach (var idToDelete in existingIds)
        {
            // Check if this id matches any of the updated risers
            if (!updatedElement.ContainsKey(idToDelete))
            {
                // Only earlier imported ids that were not updated in this run are candidates, and
                // ids that no longer resolve are skipped.
                Element element = document.GetElement(idToDelete);

                if (element != null)
                {
                    if (!document.PermissionToEditElement(idToDelete, out var editor))
                    {
                        // An element already in the report is not reported a second time.
                        if(!_reportService.ContainsReference(element))
                        {
                            _reportService.AddMessage(ResultType.Error, Resources.Localizations.Error_ObsoleteRiserReserved + ": " + editor, element);
                        }
                    }
                    else
                    {
                        // Editable obsolete elements are deleted one at a time within the running
                        // transaction.
                        document.Delete(element.Id);
                    }
                }
            }
        }
    }
}
