/*
 * Imports service objects from one chosen design model revision into a Revit document and keeps
 * family instances in step with them. Each public import reads the project info, asks for a
 * revision, checks that the design model storeys match the document levels, fetches its object
 * kinds and then runs CreateAndUpdateObjects inside one transaction. CreateAndUpdateObjects finds
 * or loads the family and matches existing instances by the entity GUID and design model id stored
 * on them. It moves matched instances, creates missing ones, writes rotation and parameters, and
 * deletes mapped instances whose object is gone. Any failure before Commit returns false, and
 * disposing the uncommitted transaction rolls back every change of that import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using TORLENIX.QuariLia.ApiClient.Enums.Common;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Extensions.MEP;
using TORLENIX.QuariLia.Common.Interfaces;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using System.IO;

namespace TORLENIX.RevitConnector.Services.Import;

/// <summary>
/// Apart from _revitProjectInfo the class keeps no state between calls; everything else travels as
/// arguments from the public imports down to the private helpers.
/// </summary>
public class ImportServiceObjectService : IImportServiceObjectService {
    private readonly IRevitProject _revitProject;
    private readonly IMC3ApiService _MC3Service;
    private readonly ILevelService _levelService;
    private readonly IDesignModelOptionService _designModelOptionService;
    private readonly IReportService _reportService;
    private readonly IRevitMaterialService _revitMaterialService;
    
    /// <summary>
    /// Overwritten at the start of every public import and read only within that same call to pick
    /// the design model ids, so it always belongs to the current document.
    /// </summary>
    private RevitProjectInfo? _revitProjectInfo;

    public ImportServiceObjectService(IRevitProject revitProject, IMC3ApiService MC3Service, ILevelService levelService,
        IDesignModelOptionService designModelOptionService, IReportService reportService,
        IRevitMaterialService revitMaterialService) {
        _revitProject = revitProject;
        _MC3Service = MC3Service;
        _levelService = levelService;
        _designModelOptionService = designModelOptionService;
        _reportService = reportService;
        _revitMaterialService = revitMaterialService;
    }

    /// <summary>
    /// Imports air handling units from the ventilation design model. It returns false when any step
    /// fails; a null revision returns false without adding a report message.
    /// </summary>
    public bool ImportAhus(Document document) {
        _revitProjectInfo = _revitProject.GetProjectInfo(document);
        
        if (_revitProjectInfo == null) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_MissingProjectInfo);
            return false;
        }

        var designModelId = _revitProjectInfo.VentDesignModelId;
        var result = new OperationResult();
        // The flag is passed as true in every import here; a null result ends the import before
        // anything is fetched.
        int? revisionNumber = _designModelOptionService.ShowRevisionSelection(designModelId, true);
        if (revisionNumber == null) {
            return false;
        }

        List<McBuildingStorey>? storeys;
        // Fails when the fetch reports failure or returns an empty list; the fetch's own
        // OperationResult is appended after the generic no-storeys message so both reach the
        // report.
        if (!_MC3Service.GetStoreysFromDesignModel(designModelId, out storeys, revisionNumber, result) || storeys?.Count == 0) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoStoreys);
            _reportService.Append(result);
            return false;
        }
        
        var storeyDataList = storeys.Select(x => new BuildingStoreyData(x)).ToList();

        // Validation runs before any objects are fetched, so a design model whose storeys do not
        // match the document levels never touches the document; no message is added here on that
        // path.
        if (!_levelService.ValidateDesignModelStories(document, storeyDataList)) {
            return false;
        }
       
        if (!_MC3Service.GetServiceAhus(designModelId, revisionNumber, out var ahus, result)) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoServiceAhus);
            _reportService.Append(result);
            return false;
        }

        // CreateAndUpdateObjects works per design model, so a single-key dictionary is built even
        // though only one model is involved.
        var serviceObjectsByModel = new Dictionary<string, List<McServiceObject>> {
            { designModelId, ahus.Cast<McServiceObject>().ToList() }
        };

        using Transaction transaction = new(document, Localizations.Transaction_ImportAhus);
        transaction.Start();
        // Returning here skips Commit, so disposing the started transaction undoes every instance
        // created, moved or deleted in the pass.
        if (!CreateAndUpdateObjects(document, serviceObjectsByModel, "BelviLix Early AHU")) {
            return false;
        }
        transaction.Commit();
        return true;
    }
    
    /// <summary>
    /// Same pipeline as ImportAhus, but against the piping design model. Heating and cooling units
    /// are merged into one list so that both share one family and one obsolete check; fetching them
    /// apart would let one kind's pass delete the other's instances.
    /// </summary>
    public bool ImportPipingUnits(Document document) {
        _revitProjectInfo = _revitProject.GetProjectInfo(document);
        
        if (_revitProjectInfo == null) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_MissingProjectInfo);
            return false;
        }
        
        var designModelId = _revitProjectInfo.PipeDesignModelId;
        var result = new OperationResult();
        int? revisionNumber = _designModelOptionService.ShowRevisionSelection(designModelId, true);
        if (revisionNumber == null) {
            return false;
        }
        
        List<McBuildingStorey>? storeys;
        if (!_MC3Service.GetStoreysFromDesignModel(designModelId, out storeys, revisionNumber, result) || storeys?.Count == 0) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoStoreys);
            _reportService.Append(result);
            return false;
        }
        
        var storeyDataList = storeys.Select(x => new BuildingStoreyData(x)).ToList();

        if (!_levelService.ValidateDesignModelStories(document, storeyDataList)) {
            return false;
        }
       
        var serviceObjects = new List<McServiceObject>();
        // Both fetches must succeed; a failed cooling fetch also discards the heating units
        // already read, which is harmless because nothing has been written yet.
        if (!_MC3Service.GetServiceHeatingUnits(designModelId, revisionNumber, out var heatingUnits, result)) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoServiceUnits);
            _reportService.Append(result);
            return false;
        }
        serviceObjects.AddRange(heatingUnits);
        
        if (!_MC3Service.GetServiceCoolingUnits(designModelId, revisionNumber, out var coolingUnits, result)) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoServiceUnits);
            _reportService.Append(result);
            return false;
        }
        serviceObjects.AddRange(coolingUnits);
        
        var serviceObjectsByModel = new Dictionary<string, List<McServiceObject>> {
            { designModelId, serviceObjects.Cast<McServiceObject>().ToList() }
        };
        
        using Transaction transaction = new(document, Localizations.Transaction_ImportPipingUnits);
        transaction.Start();
        if (!CreateAndUpdateObjects(document, serviceObjectsByModel, "BelviLix Early Piping Unit")) {
            return false;
        }
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Same pipeline against the electrical design model; the family name passed on makes
    /// GetExistingObjects search electrical equipment.
    /// </summary>
    public bool ImportSwitchboards(Document document) {
        _revitProjectInfo = _revitProject.GetProjectInfo(document);
        
        if (_revitProjectInfo == null) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_MissingProjectInfo);
            return false;
        }
        
        var designModelId = _revitProjectInfo.ElectricalDesignModelId;
        var result = new OperationResult();
        int? revisionNumber = _designModelOptionService.ShowRevisionSelection(designModelId, true);
        if (revisionNumber == null) {
            return false;
        }
        
        List<McBuildingStorey>? storeys;
        if (!_MC3Service.GetStoreysFromDesignModel(designModelId, out storeys, revisionNumber, result) || storeys?.Count == 0) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoStoreys);
            _reportService.Append(result);
            return false;
        }
        
        var storeyDataList = storeys.Select(x => new BuildingStoreyData(x)).ToList();

        if (!_levelService.ValidateDesignModelStories(document, storeyDataList)) {
            return false;
        }
       
        if (!_MC3Service.GetServiceSwitchboards(designModelId, revisionNumber, out var switchboards, result)) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoServiceSwitchboards);
            _reportService.Append(result);
            return false;
        }

        var serviceObjectsByModel = new Dictionary<string, List<McServiceObject>> {
            { designModelId, switchboards.Cast<McServiceObject>().ToList() }
        };

        using Transaction transaction = new(document, Localizations.Transaction_ImportSwitchboards);
        transaction.Start();
        if (!CreateAndUpdateObjects(document, serviceObjectsByModel, "BelviLix Early Switchboard")) {
            return false;
        }
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Imports components from up to three design models chosen in one revision dialog. A model
    /// whose revision is null is skipped; the import stops only when all three are null.
    /// </summary>
    public bool ImportComponents(Document document) {
        _revitProjectInfo = _revitProject.GetProjectInfo(document);
        
        if (_revitProjectInfo == null) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_MissingProjectInfo);
            return false;
        }
        
        var result = new OperationResult();
        var (ventRevisionNumber, pipeRevisionNumber, electricalRevisionNumber) = _designModelOptionService.ShowRevisionSelection(_revitProjectInfo.VentDesignModelId, _revitProjectInfo.PipeDesignModelId, _revitProjectInfo.ElectricalDesignModelId, true);
        if (ventRevisionNumber == null && pipeRevisionNumber == null && electricalRevisionNumber == null) {
            return false;
        }
        
        // Vent and pipe components share one family but stay under separate keys, so each model's
        // obsolete check only sees its own instances.
        var serviceObjectsByModel = new Dictionary<string, List<McServiceObject>>();
        // Electrical components are kept apart because they use their own family and need the host
        // unit names.
        var serviceObjectsByModelElec = new Dictionary<string, List<McServiceObject>>();

        // Stays null unless electrical components are imported; SetProperties then reads panel
        // codes from it.
        Dictionary<string, string>? hostUnitNamesByServiceAreaId = null;

        if (ventRevisionNumber.HasValue) {
            // Any failure in GetComponents aborts the whole import before the transaction starts,
            // even if another model was already fetched.
            if (!GetComponents(document, _revitProjectInfo.VentDesignModelId, ventRevisionNumber.Value, out var ventComponents)) {
                return false;
            }
            serviceObjectsByModel.Add(_revitProjectInfo.VentDesignModelId, ventComponents.Cast<McServiceObject>().ToList());
        }

        if (pipeRevisionNumber.HasValue) {
            if (!GetComponents(document, _revitProjectInfo.PipeDesignModelId, pipeRevisionNumber.Value, out var pipeComponents)) {
                return false;
            }
            serviceObjectsByModel.Add(_revitProjectInfo.PipeDesignModelId, pipeComponents.Cast<McServiceObject>().ToList());
        }
        
        if (electricalRevisionNumber.HasValue) {
            if (!GetComponents(document, _revitProjectInfo.ElectricalDesignModelId, electricalRevisionNumber.Value, out var elecComponents)) {
                return false;
            }
            serviceObjectsByModelElec.Add(_revitProjectInfo.ElectricalDesignModelId, elecComponents.Cast<McServiceObject>().ToList());
            
            // We need to fetch additional data for electrical components to find the parent switchboard name for display
            if (!_MC3Service.GetServiceSwitchboards(_revitProjectInfo.ElectricalDesignModelId, electricalRevisionNumber, out var switchboards, result)) {
                _reportService.Append(result);
                return false;
            }
            
            // Service areas link an area id to the switchboard hosting it; both lists feed
            // GetServiceAreaSwitchboardNames.
            if (!_MC3Service.GetServiceAreas(_revitProjectInfo.ElectricalDesignModelId, electricalRevisionNumber, out var serviceAreas, result)) {
                _reportService.Append(result);
                return false;
            }

           hostUnitNamesByServiceAreaId = GetServiceAreaSwitchboardNames(switchboards, serviceAreas);
        }

        using Transaction transaction = new(document, Localizations.Transaction_ImportComponents);
        // Both passes share one transaction, so a failure in the electrical pass also undoes the
        // vent and pipe changes.
        transaction.Start();
        if (serviceObjectsByModel.Count > 0) {
            if (!CreateAndUpdateObjects(document, serviceObjectsByModel, "BelviLix Early Component")) {
                return false;
            }
        }
        
        if (serviceObjectsByModelElec.Count > 0) {
            if (!CreateAndUpdateObjects(document, serviceObjectsByModelElec, "BelviLix Early Electrical Component", hostUnitNamesByServiceAreaId)) {
                return false;
            }
        }
        transaction.Commit();
        return true;
    }
    
    /// <summary>
    /// Maps each service area id to the code of its host switchboard. For switchboard {EntityId S1,
    /// Code SB-01} and area {EntityId A7, HostUnitId S1} the result holds A7 → SB-01. Areas with no
    /// host id or an unknown host are left out.
    /// </summary>
    private Dictionary<string, string> GetServiceAreaSwitchboardNames(List<McServiceSwitchboard> switchboards, List<McServiceArea> serviceAreas) {
        // Grouping by EntityId keeps only the first switchboard for a repeated id, so ToDictionary
        // cannot throw on duplicates; a null code becomes an empty string.
        var switchboardsById = switchboards.GroupBy(x => x.EntityId).ToDictionary(x => x.Key, x => x.First().Code ?? string.Empty);

        var serviceAreasById = new Dictionary<string, string>();
        foreach (var area in serviceAreas) {
            if (!string.IsNullOrEmpty(area.HostUnitId) && switchboardsById.TryGetValue(area.HostUnitId, out var name)) {
                // The indexer lets a repeated area id keep the last matching entry instead of
                // throwing.
                serviceAreasById[area.EntityId] = name;
            }
        }

        return serviceAreasById;
    }

    /// <summary>
    /// Validates storeys and fetches components for one design model. components is set to null
    /// first because it is an out parameter that is then passed by ref to the fetch; callers read
    /// it only when true is returned.
    /// </summary>
    private bool GetComponents(Document document, string designModelId, int revisionNumber, out List<McServiceComponent> components) {
        components = null;
        var result = new OperationResult();
        
        List<McBuildingStorey>? storeys;
        if (!_MC3Service.GetStoreysFromDesignModel(designModelId, out storeys, revisionNumber, result) || storeys?.Count == 0) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoStoreys);
            _reportService.Append(result);
            return false;
        }
        
        var storeyDataList = storeys.Select(x => new BuildingStoreyData(x)).ToList();

        if (!_levelService.ValidateDesignModelStories(document, storeyDataList)) {
            return false;
        }
       
        if (!_MC3Service.GetServiceComponents(designModelId, revisionNumber, ref components, result)) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoServiceComponents);
            _reportService.Append(result);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Creates, updates and deletes instances of one family for every design model in the
    /// dictionary. It returns false when the family or its type cannot be had, or when any object's
    /// level is missing or its instance cannot be created; reserved elements only add a message.
    /// </summary>
    private bool CreateAndUpdateObjects(Document document, Dictionary<string, List<McServiceObject>> serviceObjectsByModel, 
        string familyName, Dictionary<string, string>? hostUnitNamesByServiceAreaId = null) {
        // GetFamily loads the family from the data folder when the document lacks it, so the first
        // import into a document also adds the family.
        var family = GetFamily(document, familyName);

        if (family == null) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_FamilyLoadFailed);
            return false;
        }

        var symbol = family.LookupSymbol();

        if (symbol == null) {
            _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_InvalidFamily}: {familyName}");
            return false;
        }

        // Cleared on a failing object, but the loop continues, so every failing object is reported
        // in one run before the caller rolls back.
        bool success = true;

        // For each design model, process objects and find those that exists.
        foreach (var keyValue in serviceObjectsByModel) {
            var designModelId = keyValue.Key;
            var obsoleteIds = new List<ElementId>();

            // Create a list of existing objects and remove element ids that are no longer part of the model.
            var existingObjects = GetExistingObjects(document, designModelId, keyValue.Value, obsoleteIds, familyName);
        
            foreach (var serviceObject in keyValue.Value) {
                string objectInfo = $" ({serviceObject.Code} {serviceObject.EntityName})";

                // Objects without a position point are skipped silently; since their GUID is still
                // in the list, an instance already mapped to them is neither updated nor deleted.
                if (serviceObject.Position?.Point == null) {
                    continue;
                }

                // A missing level fails this object and, through success, the whole import.
                var storey = _levelService.GetDesignModelStoreyById(document, serviceObject.StoreyId);
                
                if (storey?.Level == null) {
                    _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_ElementsStoreyMissing}{objectInfo}");
                    success = false;
                    continue;
                }

                // The design point is in millimetres and is converted to a document XYZ here.
                var position = MC3GeometryUtils.CreateTransformedXYZ(serviceObject.Position.Point, UnitTypeId.Millimeters);
                FamilyInstance? instance;
                
                if (existingObjects.TryGetValue(serviceObject.EntityId, out instance)) {
                    // An element reserved by another user is reported with the editor's name and
                    // skipped without clearing success, so the rest of the import can still
                    // commit.
                    if (!document.PermissionToEditElement(instance.Id, out var editorUser)) {
                        _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_UpdateElementReserved}: {editorUser}", instance);
                        continue;
                    }
                    
                    // Move to new level first so that coordinates are in correct location when we change the location
                    instance.SetElementIdParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, storey.Level.Id);
                    document.Regenerate();
                    
                    // Move to correct coordinates based on the level elevation
                    XYZ newPosition = new XYZ(position.X, position.Y, position.Z + storey.Level.ProjectElevation);
                    
                    // The level's project elevation is added to Z; e.g. a Z of 500 mm on a level
                    // at 3000 mm ends at 3500 mm, both in the same length units.
                    instance.MoveTo(newPosition);
                } else {
                    // Create a new element with the correct level and offset
                    instance = document.NewFamilyInstance(position, symbol, storey.Level, StructuralType.NonStructural);
                    
                    // A null instance fails the object just like a missing level.
                    if (instance == null) {
                        _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_InstanceCreateFailed}{objectInfo}");
                        success = false;
                        continue;
                    }
                }
                
                // Regenerate document to get update bounding boxes
                document.Regenerate();
                
                // Rotation runs before SetProperties, and both run for updated and new instances
                // alike.
                SetRotation(instance, serviceObject);
                SetProperties(instance, serviceObject, designModelId, hostUnitNamesByServiceAreaId);
            }

            // Remove obsolete elements
            foreach (var elementId in obsoleteIds) {
                // Deletion runs only after all objects of this model are placed; a reserved
                // obsolete element raises a warning, stays in the document and leaves success
                // unchanged.
                if (!document.PermissionToEditElement(elementId, out var editorUser)) {
                    var element = document.GetElement(elementId);
                    _reportService.AddMessage(ResultType.MC3Warning, $"{Localizations.Error_ElementDeleteReserved}: {editorUser}", element);
                    continue;
                }
                document.Delete(elementId);
            }
        }

        return success;
    }

    /// <summary>
    /// Leaves the instance untouched when the design gives no angle. Otherwise both Rotate
    /// extension calls run in this order, the second using AngleInXyPlane about BasisZ.
    /// </summary>
    private void SetRotation(FamilyInstance instance, McServiceObject serviceObject) {
        if (serviceObject.Position?.AngleInXyPlane == null) {
            return;
        }
        // Rotate around an transformed directional vector
        instance.Rotate(XYZ.BasisX, XYZ.BasisZ);
        
        instance.Rotate(XYZ.BasisZ, serviceObject.Position.AngleInXyPlane.GetValueOrDefault());
    }

    /// <summary>
    /// Writes identity, size, maintenance zone and service values, then saves the GUID mapping
    /// last. Missing UnitProps saves only the mapping and returns, so GetExistingObjects still
    /// matches that instance on a later import; a null instance returns at once.
    /// </summary>
    private void SetProperties(FamilyInstance? instance, McServiceObject serviceObject, string designModelId, Dictionary<string, string>? hostUnitNamesBySeviceAreaId) {
        if (instance == null || serviceObject?.UnitProps == null) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_MissingProperties);
            if (instance != null && serviceObject != null) {
                new MC3DataStorage(instance) {
                    MC3Guid = serviceObject.EntityId,
                    DesignModelId = designModelId
                }.SaveSettings();
            }
            return;
        }

        instance.SetStringParameter(ParameterId.Description, serviceObject.EntityName ?? string.Empty);
        instance.SetStringParameter(ParameterId.UserCode, serviceObject.Code ?? string.Empty);
        
        // Colour is applied only when the design gives one; an empty value leaves the current
        // material as it is.
        if (!string.IsNullOrEmpty(serviceObject.FillColor)) {
            _revitMaterialService.SetColorMaterial(instance, "MC Early Color Material", serviceObject.FillColor);
        }
        
        if (serviceObject.TryGetUnitPropValue<string>("unitSeriesName", out var unitSeriesName)) {
            instance.SetStringParameter( "Unit Series Name", unitSeriesName ?? string.Empty);
        }
        
        if (serviceObject.TryGetUnitPropValue<string>("unitSizeName", out var unitSizeName)) {
            instance.SetStringParameter("Unit Size Name", unitSizeName ?? string.Empty);
        }
        
        if (serviceObject.TryGetUnitPropValue<double>("weight_kg", out var weight)) {
            instance.SetDoubleParameter(ParameterId.Weight, weight, UnitTypeId.Kilograms);
        }

        // Width, height and diameter ignore the Try result, so these parameters are written on
        // every import with whatever the out value holds.
        serviceObject.TryGetUnitPropValue<double>("W_mm", out var width);
        instance.SetDoubleParameter(ParameterId.WidthInstance, width, UnitTypeId.Millimeters);

        serviceObject.TryGetUnitPropValue<double>("H_mm", out var height);
        instance.SetDoubleParameter(ParameterId.HeightInstance, height, UnitTypeId.Millimeters);

        // Falls back to S_mm when L_mm is missing or not positive; e.g. L_mm 0 and S_mm 1200 gives
        // a length of 1200 mm.
        if (!serviceObject.TryGetUnitPropValue<double>("L_mm", out var length) || length <= 0) {
            serviceObject.TryGetUnitPropValue<double>("S_mm", out length);
        }
        instance.SetDoubleParameter(ParameterId.LengthInstance, length, UnitTypeId.Millimeters);

        serviceObject.TryGetUnitPropValue<double>("D_mm", out var diameter);
        instance.SetDoubleParameter(ParameterId.DiameterInstance, diameter, UnitTypeId.Millimeters);

        // Maintenance areas
        bool maintenanceAreaVisible = false;

        serviceObject.TryGetUnitPropValue<double>("mntAreaBack_mm", out var mntAreaBack);
        instance.SetDoubleFamilyParameter("Maintenance Zone Back Depth", mntAreaBack, UnitTypeId.Millimeters);
        maintenanceAreaVisible |= mntAreaBack > 0;

        serviceObject.TryGetUnitPropValue<double>("mntAreaBtm_mm", out var mntAreaBtm);
        instance.SetDoubleFamilyParameter("Maintenance Zone Bottom Depth", mntAreaBtm, UnitTypeId.Millimeters);
        maintenanceAreaVisible |= mntAreaBtm > 0;

        serviceObject.TryGetUnitPropValue<double>("mntAreaFront_mm", out var mntAreaFront);
        instance.SetDoubleFamilyParameter("Maintenance Zone Front Depth", mntAreaFront, UnitTypeId.Millimeters);
        maintenanceAreaVisible |= mntAreaFront > 0;

        serviceObject.TryGetUnitPropValue<double>("mntAreaLeft_mm", out var mntAreaLeft);
        instance.SetDoubleFamilyParameter("Maintenance Zone Left Depth", mntAreaLeft, UnitTypeId.Millimeters);
        maintenanceAreaVisible |= mntAreaLeft > 0;

        serviceObject.TryGetUnitPropValue<double>("mntAreaRight_mm", out var mntAreaRight);
        instance.SetDoubleFamilyParameter("Maintenance Zone Right Depth", mntAreaRight, UnitTypeId.Millimeters);
        maintenanceAreaVisible |= mntAreaRight > 0;

        serviceObject.TryGetUnitPropValue<double>("mntAreaTop_mm", out var mntAreaTop);
        instance.SetDoubleFamilyParameter("Maintenance Zone Top Depth", mntAreaTop, UnitTypeId.Millimeters);
        maintenanceAreaVisible |= mntAreaTop > 0;

        // Visibility is 1 when any of the six depths is above zero; e.g. only a 600 mm front depth
        // gives 1, all zeros give 0.
        instance.SetIntegerParameter("Maintenance Zone Visibility", maintenanceAreaVisible ? 1 : 0);
        
        // Service properties
        var electricalSystemType = string.Empty;
        // These are declared outside the loop and passed by ref, so each service's call starts
        // from the value left by the previous one.
        double supplyFlow = 0, extractFlow = 0, activePower = 0;
        
        if (serviceObject.Services != null) {
            foreach (var service in serviceObject.Services) {
                if (serviceObject is McServiceAhu) {
                    // Service ids are matched exactly and case-sensitively; an AHU with neither id
                    // leaves both fan flow parameters unchanged.
                    if (service.ServiceId.Equals("HVAC_V_SA", StringComparison.Ordinal)) {
                        service.TryGetSumPropertyValue<double>("qvAirS_ls", out supplyFlow);
                        instance.SetDoubleFamilyParameter("fan_flow_supply", supplyFlow, UnitTypeId.LitersPerSecond);
                    } else if (service.ServiceId.Equals("HVAC_V_EA", StringComparison.Ordinal)) {
                        service.TryGetSumPropertyValue<double>("qvAirE_ls", out extractFlow);
                        instance.SetDoubleFamilyParameter("fan_flow_exhaust", extractFlow, UnitTypeId.LitersPerSecond);
                    }
                } else if (serviceObject is McServiceSwitchboard) {
                    // Prefix matches pick the power system; a later matching service overwrites an
                    // earlier one, so the last one in Services wins.
                    if (service.ServiceId.StartsWith("ELEC_MD", StringComparison.Ordinal)) {
                        electricalSystemType = Localizations.Elec_PowerSystemMain;
                    } else if (service.ServiceId.StartsWith("ELEC_SD", StringComparison.Ordinal)) {
                        electricalSystemType = Localizations.Elec_PowerSystemStandby;
                    } else if (service.ServiceId.StartsWith("ELEC_UD", StringComparison.Ordinal)) {
                        electricalSystemType = Localizations.Elec_PowerSystemUps;
                    }
                } else if (serviceObject is McServiceElecComponent) {
                    // Active power is written once per service that has PEle_W, so with several
                    // such services the last write remains.
                    if (service.TryGetSumPropertyValue<double>("PEle_W", out activePower)) {
                        instance.SetDoubleParameter(ParameterId.ActivePower, activePower, UnitTypeId.Watts);
                    }
                    
                    // The service's HostUnitId is looked up among service area ids, so PanelCode
                    // gets the code of the switchboard hosting that area; outside the electrical
                    // pass the map is null and nothing is written.
                    if (service.HostUnitId != null && hostUnitNamesBySeviceAreaId?.TryGetValue(service.HostUnitId, out var hostUnitName) == true) {
                        instance.SetStringParameter(ParameterId.PanelCode, hostUnitName ?? string.Empty);
                    }
                }
            }
        }
        
        if (serviceObject is McServiceSwitchboard) {
            // A blank value, meaning no service had one of the three prefixes, leaves
            // PowerSystemType as it was.
            if (!string.IsNullOrWhiteSpace(electricalSystemType)) {
                instance.SetStringParameter(ParameterId.PowerSystemType, electricalSystemType);
            }
            
            if (serviceObject.TryGetUnitPropValue<double>("IFuse_A", out double fuseValue)) {
                instance.SetDoubleParameter(ParameterId.ProtectiveDeviceRating, fuseValue, UnitTypeId.Amperes);
            }

            // Written only when both names are present, as series and size joined by " / ".
            if (serviceObject.TryGetUnitPropValue<string>("cableSeriesName", out var cableSeriesName) && serviceObject.TryGetUnitPropValue<string>("cableSizeName", out var cableSizeName)) {
                instance.SetStringParameter(ParameterId.CableDescription, $"{cableSeriesName} / {cableSizeName}");
            }
        }

        // Save BelviLix 3 GUIDs
        var dataStorage = new MC3DataStorage(instance) {
            MC3Guid = serviceObject.EntityId,
            DesignModelId = designModelId
        };
        // The stored entity GUID and design model id are what GetExistingObjects reads to match
        // this instance on the next import.
        dataStorage.SaveSettings();
    }
    
    /// <summary>
    /// Returns mapped instances keyed by entity GUID and adds to obsoleteIds those to delete. For
    /// GUIDs {A, B} and instances mapped to A, A and C, the map holds A with the first instance and
    /// obsoleteIds gets the second A and C.
    /// </summary>
    private Dictionary<string, FamilyInstance> GetExistingObjects(Document document, string designModelId, List<McServiceObject> serviceObjects, List<ElementId> obsoleteIds, string familyName) {
        var guids = serviceObjects.Select(x => x.EntityId).ToList();

        // The two electrical family names search electrical equipment; every other family name
        // searches mechanical equipment.
        BuiltInCategory builtInCategory = familyName.Equals("BelviLix Early Switchboard", StringComparison.OrdinalIgnoreCase) || familyName.Equals("BelviLix Early Electrical Component", StringComparison.OrdinalIgnoreCase) ? BuiltInCategory.OST_ElectricalEquipment
            : BuiltInCategory.OST_MechanicalEquipment;
        
        var existingObjects = new Dictionary<string, FamilyInstance>();
        var collector = new FilteredElementCollector(document);

        var instances = collector.OfCategory(builtInCategory).OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .Where(x => x.Symbol.FamilyName.Equals(familyName, StringComparison.OrdinalIgnoreCase)).ToList();
        
        foreach (var instance in instances) {
            var dataStorage = new MC3DataStorage(instance);
            
            // If element is not mapped to TORLENIX, skip it
            if (dataStorage.IsEmpty || string.IsNullOrEmpty(dataStorage.MC3Guid) || !dataStorage.DesignModelId.Equals(designModelId)) {
                continue;
            }

            // If a mapped element doesn't match any object in TORLENIX or is a duplicate, mark it for deletion
            if (guids.Contains(dataStorage.MC3Guid) && !existingObjects.ContainsKey(dataStorage.MC3Guid)) {
                existingObjects.Add(dataStorage.MC3Guid, instance);
            } else {
                obsoleteIds.Add(instance.Id);
            }
        }

        return existingObjects;
    }
    
    /// <summary>
    /// Returns the family with this name, compared case-insensitively, or loads the file named
    /// after it with an .rfa extension from the connector's data folder. A failed load or any
    /// exception yields null, which the caller reports as a family load failure.
    /// </summary>
    internal static Family? GetFamily(Document document, string familyName) {
        var family = new FilteredElementCollector(document).OfClass(typeof(Family))
            .Cast<Family>()
            .Where(x => x.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

        // If family was not found in the project, load it automatically from the file
        if (family == null) {
            try {
                var loadOptions = new AutomaticFamilyLoadOptions();
                if (!document.LoadFamily(Path.Combine(RevitConnector.Instance.DataFolderPath, $"{familyName}.rfa"), loadOptions,
                        out family)) {
                    return null;
                }
            } catch (Exception) {
                return null;
            }
            
            return family;
        }

        return family;
    }
}
