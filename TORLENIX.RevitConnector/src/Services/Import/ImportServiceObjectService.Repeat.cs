/*
 * Imports AHUs or components from one or two design models into a Revit document as family
 * instances, creating new ones, updating matched ones and deleting stale ones. Each public import
 * reads the project info, asks for a revision, fetches the model's storeys and passes them to the
 * level service for validation, then fetches the objects and hands them, keyed by design model id,
 * to CreateAndUpdateObjects inside one transaction. That method finds or loads the family, matches
 * existing instances through the guid and model id kept in their data storage, places or moves
 * each object on its storey level, sets rotation and parameters, and then deletes leftovers. A
 * false result inside the transaction returns before Commit, so disposing the transaction rolls
 * back that import's changes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using System.IO;

namespace TORLENIX.RevitConnector.Services.Import
{
    public class ImportServiceObjectService(
        IRevitProject revitProject,
        IMC3ApiService MC3Service,
        ILevelService levelService,
        IDesignModelOptionService designModelOptionService,
        IReportService reportService,
        IRevitMaterialService revitMaterialService) : IImportServiceObjectService
    {
        private readonly IRevitProject _revitProject = revitProject;
        private readonly IMC3ApiService _MC3Service = MC3Service;
        private readonly ILevelService _levelService = levelService;
        private readonly IDesignModelOptionService _designModelOptionService = designModelOptionService;
        private readonly IReportService _reportService = reportService;
        private readonly IRevitMaterialService _revitMaterialService = revitMaterialService;

        /// <summary>
        /// Set again at the start of each import, so it always holds the info of the document
        /// currently being imported into.
        /// </summary>
        private Models.Other.RevitProjectInfo? _revitProjectInfo;

        public bool ImportAhus(Document document)
        {
            _revitProjectInfo = _revitProject.GetProjectInfo(document);
            if (_revitProjectInfo == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_MissingProjectInfo);
                return false;
            }

            var operationResult = new OperationResult();
            // A null revision ends the import without adding a report message.
            var revisionNumber = _designModelOptionService.ShowRevisionSelection(_revitProjectInfo.VentDesignModelId, true);
            if (revisionNumber == null)
                return false;

            // Validate design model
            if (!_MC3Service.GetStoreysFromDesignModel(_revitProjectInfo.VentDesignModelId, out List<McBuildingStorey>? buildingStoreys, revisionNumber, operationResult) || buildingStoreys?.Count == 0)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoStoreys);
                _reportService.Append(operationResult);
                return false;
            }

            // Only the storey data is wrapped here; the two null arguments are left for the level
            // service to work with during validation.
            List<BuildingStoreyData> designModelStoreyDatas = [.. buildingStoreys!
                .Select(x => new BuildingStoreyData(x, null, null))];

            // Validation failure stops the import before anything is fetched or written, and no
            // report message is added here.
            if (!_levelService.ValidateDesignModelStories(document, designModelStoreyDatas))
                return false;

            // Get Service AHUs
            if (!_MC3Service.GetServiceAhus(_revitProjectInfo.VentDesignModelId, revisionNumber, out List<McServiceAhu>? serviceAhus, operationResult))
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoServiceAhus);
                _reportService.Append(operationResult);
                return false;
            }

            // Create and update MEP objects
            Dictionary<string, List<McServiceObject>> serviceObjectsByModel = [];
            // The objects are keyed by the vent design model id, so CreateAndUpdateObjects matches
            // and deletes only instances tagged with that model.
            serviceObjectsByModel.Add(_revitProjectInfo.VentDesignModelId, [.. serviceAhus.Cast<McServiceObject>()]);

            using (Transaction transaction = new(document, Localizations.Transaction_ImportAhus))
            {
                transaction.Start();
                // Returning here leaves the transaction uncommitted, and disposing it rolls back
                // every instance created, moved or deleted in this run.
                if (!CreateAndUpdateObjects(document, serviceObjectsByModel, "BelviLix Early AHU"))
                    return false;
                transaction.Commit();
            }

            return true;
        }

        public bool ImportComponents(Document document)
        {
            _revitProjectInfo = _revitProject.GetProjectInfo(document);
            if (_revitProjectInfo == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_MissingProjectInfo);
                return false;
            }

            var operationResult = new OperationResult();
            var (ventRevisionNumber, pipeRevisionNumber) = _designModelOptionService.ShowRevisionSelection(_revitProjectInfo.VentDesignModelId, _revitProjectInfo.PipeDesignModelId, true);
            // The import stops only when both revisions are null; a single null revision just
            // leaves that model out of the dictionary.
            if (ventRevisionNumber == null && pipeRevisionNumber == null)
                return false;

            Dictionary<string, List<McServiceObject>> serviceObjectsByModel = [];
            if (ventRevisionNumber != null)
            {
                // Any failure for the vent model ends the whole import, even when the pipe model
                // could still be fetched.
                if (!GetComponents(document, _revitProjectInfo.VentDesignModelId, (int)ventRevisionNumber, out List<McServiceComponent>? serviceComponents))
                    return false;
                serviceObjectsByModel.Add(_revitProjectInfo.VentDesignModelId, [.. serviceComponents.Cast<McServiceObject>()]);
            }

            if (pipeRevisionNumber != null)
            {
                if (!GetComponents(document, _revitProjectInfo.PipeDesignModelId, (int)pipeRevisionNumber, out List<McServiceComponent>? serviceComponents))
                    return false;
                // With both revisions chosen, the dictionary holds two entries and
                // CreateAndUpdateObjects handles the vent model first, then the pipe model.
                serviceObjectsByModel.Add(_revitProjectInfo.PipeDesignModelId, [.. serviceComponents.Cast<McServiceObject>()]);
            }

            // Create and update MEP objects
            using (Transaction transaction = new(document, Localizations.Transaction_ImportComponents))
            {
                transaction.Start();
                if (!CreateAndUpdateObjects(document, serviceObjectsByModel, "BelviLix Early Component"))
                    return false;
                transaction.Commit();
            }

            return true;
        }

        /// <summary>
        /// Repeats the storey check of ImportAhus for one model and then fetches its components;
        /// components stays null on every early return.
        /// </summary>
        private bool GetComponents(Document document, string designModelId, int revisionNumber, out List<McServiceComponent>? components)
        {
            components = null;
            var operationResult = new OperationResult();
            if (!_MC3Service.GetStoreysFromDesignModel(designModelId, out List<McBuildingStorey>? buildingStoreys, revisionNumber, operationResult) || buildingStoreys?.Count == 0)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoStoreys);
                _reportService.Append(operationResult);
                return false;
            }

            List<BuildingStoreyData> designModelStoreyDatas = [.. buildingStoreys!.Select(x => new BuildingStoreyData(x, null, null))];
            if (!_levelService.ValidateDesignModelStories(document, designModelStoreyDatas))
                return false;

            if (!_MC3Service.GetServiceComponents(designModelId, revisionNumber, out components, operationResult))
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_NoServiceComponents);
                _reportService.Append(operationResult);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Must run inside an open transaction, because it may load a family and it creates, moves
        /// and deletes elements. The loop keeps going after a per-object failure so that every
        /// problem is reported, but any failure makes the method return false.
        /// </summary>
        private bool CreateAndUpdateObjects(Document document, Dictionary<string, List<McServiceObject>> serviceObjectsByModel, string familyName)
        {
            // The family name is used both to find or load the family and, in GetExistingObjects,
            // to filter the instances this import owns.
            var family = GetFamily(document, familyName);
            if (family == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_FamilyLoadFailed);
                return false;
            }

            // A family that loads but yields no symbol is reported together with the family name.
            FamilySymbol? symbol = family.LookupSymbol();
            if (symbol == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_InvalidFamily + ": " + familyName);
                return false;
            }

            bool succeeded = true;
            foreach (var entry in serviceObjectsByModel)
            {
                string designModelId = entry.Key;
                // Filled by GetExistingObjects and consumed only after every object of this model
                // has been placed, so the deletions never touch instances that are being updated.
                List<ElementId> obsoleteIds = [];
                Dictionary<string, FamilyInstance?> familyInstancesByMC3Guid = GetExistingObjects(document, designModelId, entry.Value, obsoleteIds, familyName);

                foreach (McServiceObject serviceObject in entry.Value)
                {
                    // Appended to messages so that a failing object can be identified by its code
                    // and entity name.
                    string idMessage = " (" + serviceObject.Code + " " + serviceObject.EntityName + ")";
                    // Objects without a position point are skipped silently: no instance, no
                    // report, and success is not affected.
                    if (serviceObject.Position?.Point != null)
                    {
                        // A missing storey or a storey without a level marks the import as failed,
                        // but the loop goes on to the next object.
                        BuildingStoreyData? storeyData = _levelService.GetDesignModelStoreyById(document, serviceObject.StoreyId);
                        if (storeyData?.Level == null)
                        {
                            _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing + idMessage);
                            succeeded = false;
                            continue;
                        }
                        // The point is converted with millimeters as its source unit.
                        XYZ pointInMms = MC3GeometryUtils.CreateTransformedXYZ(serviceObject.Position.Point, UnitTypeId.Millimeters);
                        FamilyInstance? instance;
                        // An entity id found in the map means an instance from an earlier import
                        // is reused instead of being created again.
                        if (familyInstancesByMC3Guid.TryGetValue(serviceObject.EntityId, out instance))
                        {
                            // An instance that cannot be edited is reported with Revit's reason
                            // and skipped, so it keeps its old position and parameters.
                            if (!document.PermissionToEditElement(instance.Id, out string reason))
                            {
                                _reportService.AddMessage(ResultType.Error, Localizations.Error_UpdateElementReserved + ": " + reason, instance);
                                continue;
                            }
                            instance.SetElementIdParameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, storeyData.Level.Id);
                            // Regenerating applies the new reference level before the move, so the
                            // location that MoveTo works from already reflects that level.
                            document.Regenerate();
                            // Only Z is shifted, by the level's project elevation. For example, Z
                            // 1.5 on a level at elevation 10 moves the instance to Z 11.5.
                            XYZ adjustedPoint = new(pointInMms.X, pointInMms.Y, pointInMms.Z + storeyData.Level.ProjectElevation);
                            instance.MoveTo(adjustedPoint);
                        }
                        else
                        {
                            // New instances are placed at the converted point and hosted on the
                            // storey level as non-structural elements.
                            instance = document.NewFamilyInstance(pointInMms, symbol, storeyData.Level, StructuralType.NonStructural);
                            if (instance == null)
                            {
                                _reportService.AddMessage(ResultType.Error, Localizations.Error_InstanceCreateFailed + idMessage);
                                succeeded = false;
                                continue;
                            }
                        }

                        // Regenerating here lets the rotation and parameter writes see the
                        // instance's current placement.
                        document.Regenerate();

                        SetRotation(instance, serviceObject);
                        SetProperties(instance, serviceObject, designModelId);
                    }
                }

                // Elements that cannot be edited are kept and reported as warnings; this does not
                // change the method's result.
                foreach (ElementId id in obsoleteIds)
                {
                    if (!document.PermissionToEditElement(id, out string reason))
                    {
                        var element = document.GetElement(id);
                        _reportService.AddMessage(ResultType.Warning, Localizations.Error_ElementDeleteReserved + ": " + reason, element);
                    }
                    else
                    {
                        document.Delete(id);
                    }
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Nothing is rotated when the position carries no angle; otherwise the angle is applied
        /// about the Z axis.
        /// </summary>
        private void SetRotation(FamilyInstance instance, McServiceObject serviceObject)
        {
            if (serviceObject.Position?.AngleInXyPlane == null)
                return;

            instance.Rotate(XYZ.BasisX, XYZ.BasisZ);
            instance.Rotate(XYZ.BasisZ, (double)serviceObject.Position.AngleInXyPlane);
        }

        private void SetProperties(FamilyInstance? instance, McServiceObject serviceObject, string designModelId)
        {
            // With no unit properties only the guid storage is written, so the instance is still
            // matched on a later import.
            if (instance == null || serviceObject?.UnitProperties == null)
            {
                // A null instance or missing unit properties is reported as an error, but it does
                // not make the import return false.
                _reportService.AddMessage(ResultType.Error, Localizations.Error_MissingProperties);
                if (instance != null && serviceObject != null)
                {
                    MC3DataStorage partialStorage = new(instance);
                    partialStorage.MC3Guid = serviceObject.EntityId;
                    partialStorage.DesignModelId = designModelId;
                    partialStorage.SaveSettings();
                }
                return;
            }

            // Missing names and codes are written as empty strings, so values from an earlier
            // import are cleared rather than left in place.
            instance.SetStringParameter(ParameterId.Description, serviceObject.EntityName ?? string.Empty);
            instance.SetStringParameter(ParameterId.UserCode, serviceObject.Code ?? string.Empty);

            instance.SetStringParameter("Unit Series Name", serviceObject.UnitProperties.UnitSeriesName ?? string.Empty);
            instance.SetStringParameter("Unit Size Name", serviceObject.UnitProperties.UnitSizeName ?? string.Empty);

            // Each missing size or weight is written as 0 in its stated unit instead of leaving
            // the parameter untouched.
            instance.SetDoubleParameter(ParameterId.Weight, serviceObject.UnitProperties.Weight ?? 0, UnitTypeId.Kilograms);
            instance.SetDoubleParameter(ParameterId.WidthInstance, serviceObject.UnitProperties.Width_mm ?? 0, UnitTypeId.Millimeters);
            instance.SetDoubleParameter(ParameterId.HeightInstance, serviceObject.UnitProperties.Height_mm ?? 0, UnitTypeId.Millimeters);
            instance.SetDoubleParameter(ParameterId.LengthInstance, serviceObject.UnitProperties.Length_mm ?? 0, UnitTypeId.Millimeters);
            instance.SetDoubleParameter(ParameterId.DiameterInstance, serviceObject.UnitProperties.Diameter_mm ?? 0, UnitTypeId.Millimeters);

            // The six maintenance zone depths are family parameters given in millimeters; a null
            // depth is written as 0.
            instance.SetDoubleFamilyParameter("Maintenance Zone Back Depth", serviceObject.UnitProperties.MaintenaceAreaBack_mm ?? 0, UnitTypeId.Millimeters);
            instance.SetDoubleFamilyParameter("Maintenance Zone Bottom Depth", serviceObject.UnitProperties.MaintenaceAreaBtm_mm ?? 0, UnitTypeId.Millimeters);
            instance.SetDoubleFamilyParameter("Maintenance Zone Front Depth", serviceObject.UnitProperties.MaintenaceAreaFront_mm ?? 0, UnitTypeId.Millimeters);
            instance.SetDoubleFamilyParameter("Maintenance Zone Left Depth", serviceObject.UnitProperties.MaintenaceAreaLeft_mm ?? 0, UnitTypeId.Millimeters);
            instance.SetDoubleFamilyParameter("Maintenance Zone Right Depth", serviceObject.UnitProperties.MaintenaceAreaRight_mm ?? 0, UnitTypeId.Millimeters);
            instance.SetDoubleFamilyParameter("Maintenance Zone Top Depth", serviceObject.UnitProperties.MaintenaceAreaTop_mm ?? 0, UnitTypeId.Millimeters);

            // True if any depth is above zero. For example, Top 300 with all others null gives 1,
            // while all six null or 0 gives 0.
            bool maintenanceAreaVisibility = (serviceObject.UnitProperties.MaintenaceAreaBack_mm ?? 0) > 0 ||
                (serviceObject.UnitProperties.MaintenaceAreaBtm_mm ?? 0) > 0 ||
                (serviceObject.UnitProperties.MaintenaceAreaFront_mm ?? 0) > 0 ||
                (serviceObject.UnitProperties.MaintenaceAreaLeft_mm ?? 0) > 0 ||
                (serviceObject.UnitProperties.MaintenaceAreaRight_mm ?? 0) > 0 ||
                (serviceObject.UnitProperties.MaintenaceAreaTop_mm ?? 0) > 0;

            instance.SetIntegerParameter("Maintenance Zone Visibility", maintenanceAreaVisibility ? 1 : 0);

            // The color material is applied only when a fill color is given; an empty color leaves
            // the current material in place.
            if (!string.IsNullOrEmpty(serviceObject.FillColor))
            {
                _revitMaterialService.SetColorMaterial(instance, "MC Early Color Material", serviceObject.FillColor);
            }

            if (serviceObject.Services != null)
            {
                // Only the two matching service ids set a flow; any other service is ignored. A
                // null flow is written as 0 liters per second, and if an id repeats, the last
                // entry wins.
                foreach (Service service in serviceObject.Services)
                {
                    if (service.ServiceId.Equals("HVAC_V_SA"))
                        instance.SetDoubleFamilyParameter("fan_flow_supply", service.SumProp?.AirFlow ?? 0, UnitTypeId.LitersPerSecond);
                    else if (service.ServiceId.Equals("HVAC_V_EA"))
                        instance.SetDoubleFamilyParameter("fan_flow_exhaust", service.SumProp?.AirFlow ?? 0, UnitTypeId.LitersPerSecond);
                }
            }

            // The TORLENIX guid and design model id are written last. GetExistingObjects matches on
            // them in the next import, so an instance whose properties failed to save here will
            // not be recognised later.
            MC3DataStorage mc3DataStorage = new(instance);
            mc3DataStorage.MC3Guid = serviceObject.EntityId;
            mc3DataStorage.DesignModelId = designModelId;
            mc3DataStorage.SaveSettings();
        }

        /// <summary>
        /// Collects existing Revit objects, records obsolete objects that should be deleted, and returns updatable objects
        /// </summary>
        private Dictionary<string, FamilyInstance?> GetExistingObjects(Document document, string designModelId, List<McServiceObject> serviceObjects, List<ElementId> obsoleteIds, string familyName)
        {
            // The entity ids of the incoming objects; an instance whose guid is not among them
            // ends up obsolete.
            var activeServiceObjectIds = serviceObjects.Select(x => x.EntityId).ToList();
            Dictionary<string, FamilyInstance?> result = [];
            // Only mechanical equipment instances of the given family are considered, with the
            // family name compared without regard to case.
            var familyInstances = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(x => x.Symbol.FamilyName.Equals(familyName, StringComparison.OrdinalIgnoreCase)).ToList();
            // For example, incoming ids A and B with instances tagged A, A and C give a result
            // holding the first A, mark the second A and C obsolete, and leave B to be created
            // new.
            foreach (FamilyInstance instance in familyInstances)
            {
                MC3DataStorage instanceStorage = new(instance);
                // Only instances tagged with this design model's id are matched, so objects
                // imported from the other model or placed by hand are never updated or deleted
                // here. When two instances carry the same TORLENIX guid, the first one found is updated
                // and every later one is queued as obsolete.
                if (!instanceStorage.IsEmpty && !string.IsNullOrEmpty(instanceStorage.MC3Guid) && instanceStorage.DesignModelId.Equals(designModelId))
                {
                    // obsolete: not in the system or added twice
                    if (activeServiceObjectIds.Contains(instanceStorage.MC3Guid) && !result.ContainsKey(instanceStorage.MC3Guid))
                    {
                        result.Add(instanceStorage.MC3Guid, instance);
                    }
                    else
                    {
                        obsoleteIds.Add(instance.Id);
                    }
                }
            }

            // Entity ids with no matching instance are absent from the result, so the caller
            // creates a new instance for them.
            return result;
        }

        /// <summary>
        /// Returns the family already in the document when one exists; otherwise it loads
        /// familyName plus .rfa from the connector's data folder, inside the caller's open
        /// transaction.
        /// </summary>
        private Family? GetFamily(Document document, string familyName)
        {
            // The name is compared without regard to case, matching the filter in
            // GetExistingObjects.
            Family? family = new FilteredElementCollector(document).OfClass(typeof(Family))
                .Cast<Family>().Where(x => x.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (family == null)
            {
                try
                {
                    var result = document.LoadFamily(Path.Combine(RevitConnector.Instance.DataFolderPath, familyName + ".rfa"), new AutomaticFamilyLoadOptions(), out family);
                    // A false result and any exception both lead to null, which the caller reports
                    // as a failed family load.
                    if (result == false)
                        return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            // Either the family found in the document or the one filled in by LoadFamily.
            return family;
        }
    }
}
