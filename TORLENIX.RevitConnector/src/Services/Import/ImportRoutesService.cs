/*
 * Imports the service routes of the ventilation and piping design models into a Revit document.
 * The user picks a revision of each model; every part of a route becomes one instance of the route
 * family, placed at its start point on the route's storey level, turned to the part's direction
 * and normal and sized by length, width and height. Instances are matched to parts by the route id
 * and part id stored on them, so a later import moves and resizes them, and deletes those whose
 * part is gone. Everything runs in one transaction that is rolled back on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using TORLENIX.QuariLia.ApiClient.Model.Common;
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

namespace TORLENIX.RevitConnector.Services.Import;

public class ImportRoutesService : IImportRoutesService {
    private readonly IRevitProject _revitProject;
    private readonly IMC3ApiService _MC3Service;
    private readonly ILevelService _levelService;
    private readonly IDesignModelOptionService _designModelOptionService;
    private readonly IReportService _reportService;

    public ImportRoutesService(IRevitProject revitProject, IMC3ApiService MC3Service, ILevelService levelService,
        IDesignModelOptionService designModelOptionService, IReportService reportService) {
        _revitProject = revitProject;
        _MC3Service = MC3Service;
        _levelService = levelService;
        _designModelOptionService = designModelOptionService;
        _reportService = reportService;
    }

    /// <summary>
    /// A model whose revision is left unchosen is skipped; the import stops when both are.
    /// </summary>
    public bool ImportRoutes(Document document) {
        var revitProjectInfo = _revitProject.GetProjectInfo(document);

        if (revitProjectInfo == null) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_MissingProjectInfo);
            return false;
        }

        var (ventRevisionNumber, pipeRevisionNumber) = _designModelOptionService.ShowRevisionSelection(revitProjectInfo.VentDesignModelId, revitProjectInfo.PipeDesignModelId, true);
        if (ventRevisionNumber == null && pipeRevisionNumber == null) {
            return false;
        }

        var routesByModel = new Dictionary<string, List<McServiceRoute>>();
        foreach (var (designModelId, revisionNumber) in new[] { (revitProjectInfo.VentDesignModelId, ventRevisionNumber), (revitProjectInfo.PipeDesignModelId, pipeRevisionNumber) }) {
            if (!revisionNumber.HasValue) {
                continue;
            }
            if (!GetRoutes(document, designModelId, revisionNumber.Value, out var routes)) {
                return false;
            }
            routesByModel.Add(designModelId, routes);
        }

        using Transaction transaction = new(document, Localizations.Transaction_ImportRoutes);
        transaction.Start();
        if (!CreateAndUpdateRoutes(document, routesByModel)) {
            return false;
        }
        transaction.Commit();
        return true;
    }

    private bool GetRoutes(Document document, string designModelId, int revisionNumber, out List<McServiceRoute> routes) {
        routes = null;
        var result = new OperationResult();

        List<McBuildingStorey>? storeys;
        if (!_MC3Service.GetStoreysFromDesignModel(designModelId, out storeys, revisionNumber, result) || storeys?.Count == 0) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoStoreys);
            _reportService.Append(result);
            return false;
        }

        if (!_levelService.ValidateDesignModelStories(document, storeys.Select(x => new BuildingStoreyData(x)).ToList())) {
            return false;
        }

        if (!_MC3Service.GetServiceRoutes(designModelId, revisionNumber, out routes, result) || routes?.Count == 0) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_NoRoutes);
            _reportService.Append(result);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false when the family cannot be had, or when a route's level is missing or a part's
    /// instance cannot be created; parts of invalid size and reserved elements only add a message.
    /// </summary>
    private bool CreateAndUpdateRoutes(Document document, Dictionary<string, List<McServiceRoute>> routesByModel) {
        var family = ImportServiceObjectService.GetFamily(document, FamilyNames.ServiceRouteFamily);
        if (family == null) {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_RouteFamilyLoad);
            return false;
        }

        var symbol = family.LookupSymbol();
        if (symbol == null) {
            _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_InvalidRouteFamily}: {FamilyNames.ServiceRouteFamily}");
            return false;
        }

        bool success = true;

        foreach (var keyValue in routesByModel) {
            var designModelId = keyValue.Key;
            var obsoleteIds = new List<ElementId>();
            var existingRoutes = GetExistingRoutes(document, designModelId, obsoleteIds);
            var partKeys = new HashSet<string>();

            foreach (var route in keyValue.Value) {
                var level = _levelService.GetDesignModelStoreyById(document, route.StoreyId)?.Level;
                if (level == null) {
                    _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_ElementsStoreyMissing} ({route.EntityId})");
                    success = false;
                    continue;
                }

                var segments = (route.Parts ?? new List<ServiceNetworkPart>()).Select(x => new ServiceRouteSegment(x)).ToList();
                AdjustSegmentEnds(segments);

                foreach (var segment in segments) {
                    // The part key is kept even for a part that is skipped, so its old instance is
                    // not deleted.
                    var partKey = $"{route.EntityId}_{segment.Id}";
                    partKeys.Add(partKey);

                    if (segment.Width <= 0 || segment.Height <= 0) {
                        _reportService.AddMessage(ResultType.MC3Warning, $"{Localizations.Error_RouteInvalidSize} ({route.EntityId}_{segment.Id})");
                        continue;
                    }

                    // Points are relative to the storey: a new part gets the level's elevation from
                    // its level, a moved one gets it added.
                    var startPoint = new XYZ(segment.StartPoint.X, segment.StartPoint.Y, segment.StartPoint.Z + level.ProjectElevation);

                    if (existingRoutes.TryGetValue(partKey, out var instance)) {
                        if (!document.PermissionToEditElement(instance.Id, out var editorUser)) {
                            _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_UpdateElementReserved}: {editorUser}", instance);
                            continue;
                        }
                        instance.SetElementIdParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, level.Id);
                        document.Regenerate();
                        instance.MoveTo(startPoint);
                    } else {
                        instance = document.NewFamilyInstance(segment.StartPoint, symbol, level, StructuralType.NonStructural);
                        if (instance == null) {
                            _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_RouteCreateFailed} ({route.EntityId}_{segment.Id})");
                            success = false;
                            continue;
                        }
                    }

                    document.Regenerate();
                    instance.Rotate(segment.Direction, segment.Normal);
                    RevitParameterUtils.SetDoubleParameter(instance, ParameterId.LengthInstance, segment.Length);
                    RevitParameterUtils.SetDoubleParameter(instance, ParameterId.WidthInstance, segment.Width);
                    RevitParameterUtils.SetDoubleParameter(instance, ParameterId.HeightInstance, segment.Height);

                    var dataStorage = new MC3DataStorage(instance) {
                        MC3Guid = partKey,
                        DesignModelId = designModelId
                    };
                    dataStorage.SaveSettings();
                }
            }

            // Instances of parts no longer in the model are deleted with the duplicates.
            obsoleteIds.AddRange(existingRoutes.Where(x => !partKeys.Contains(x.Key)).Select(x => x.Value.Id));
            foreach (var elementId in obsoleteIds) {
                if (!document.PermissionToEditElement(elementId, out var editorUser)) {
                    _reportService.AddMessage(ResultType.MC3Warning, $"{Localizations.Error_RouteDeleteReserved}: {editorUser}", document.GetElement(elementId));
                    continue;
                }
                document.Delete(elementId);
            }
        }

        return success;
    }

    /// <summary>
    /// Parts meeting at a node are joined without overlap: the parts turning away from the biggest
    /// one are cut back to its side, and when the biggest one ends at the node it is stretched to
    /// the far side of the widest of them, which fills the corner.
    /// </summary>
    private static void AdjustSegmentEnds(List<ServiceRouteSegment> segments) {
        var nodeIds = segments.SelectMany(x => new[] { x.StartNeighbourId, x.EndNeighbourId }).OfType<int>().Distinct().ToList();
        foreach (var nodeId in nodeIds) {
            var atNode = segments.Where(x => x.StartNeighbourId == nodeId || x.EndNeighbourId == nodeId).ToList();
            var biggest = atNode.Aggregate((a, b) => b.IsBiggerThan(a) ? b : a);
            var turning = atNode.Where(x => Math.Abs(x.Direction.DotProduct(biggest.Direction)) < 0.999).ToList();
            if (turning.Count == 0) {
                continue;
            }

            turning.ForEach(x => x.AdjustEndPoint(nodeId, -biggest.Width / 2));
            if (atNode.Count - turning.Count == 1) {
                biggest.AdjustEndPoint(nodeId, turning.Max(x => x.Width) / 2);
            }
        }
    }

    /// <summary>
    /// Route instances of this design model keyed by their part key; a second instance with the
    /// same key is added to obsoleteIds.
    /// </summary>
    private Dictionary<string, FamilyInstance> GetExistingRoutes(Document document, string designModelId, List<ElementId> obsoleteIds) {
        var existingRoutes = new Dictionary<string, FamilyInstance>();
        var instances = new FilteredElementCollector(document).OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .Where(x => x.Symbol.FamilyName.Equals(FamilyNames.ServiceRouteFamily, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var instance in instances) {
            var dataStorage = new MC3DataStorage(instance);
            if (dataStorage.IsEmpty || string.IsNullOrEmpty(dataStorage.MC3Guid) || dataStorage.DesignModelId != designModelId) {
                continue;
            }

            if (!existingRoutes.TryAdd(dataStorage.MC3Guid, instance)) {
                obsoleteIds.Add(instance.Id);
            }
        }

        return existingRoutes;
    }
}
