/*
 * Reads, creates and updates rooms and spaces from TORLENIX space records. A record's outline is in
 * millimetres in the project frame; GetSpaceGeometry takes it into document coordinates (feet) on
 * the level of the record's storey, which is what the callers test points and draw lines with.
 * Room separation lines made here carry the record's GUID and the room's element id in
 * MC3DataStorage; a room or space keeps its TORLENIX GUID in the MC3Guid shared parameter.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Models.Import;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Revit;

public class RevitSpaceService : IRevitSpaceService
{
    private readonly ILevelService _levelService;
    private readonly IReportService _reportService;

    public RevitSpaceService(ILevelService levelService, IReportService reportService)
    {
        _levelService = levelService;
        _reportService = reportService;
    }

    public List<SpatialElement> GetRevitSpatialElements(Document document, SpatialElementType spatialElementType)
    {
        return spatialElementType == SpatialElementType.Room
            ? GetRevitRooms(document).Cast<SpatialElement>().ToList()
            : GetRevitSpaces(document).Cast<SpatialElement>().ToList();
    }

    public List<Space> GetRevitSpaces(Document document)
    {
        return new FilteredElementCollector(document).OfClass(typeof(SpatialElement)).OfType<Space>().ToList();
    }

    public List<Room> GetRevitRooms(Document document)
    {
        return new FilteredElementCollector(document).OfClass(typeof(SpatialElement)).OfType<Room>().ToList();
    }

    /// <summary>
    /// Spaces of an MEP model are bounded by the walls of the linked models, so at least one link
    /// must bound rooms; a document without links passes.
    /// </summary>
    public bool ValidateSpatialElementLinks(Document document, SpatialElementType spatialElementType)
    {
        var linkInstances = RevitUtils.GetRevitLinkInstances(document);
        if (linkInstances.Count == 0 || linkInstances.Any(x => document.GetElement(x.GetTypeId()) is RevitLinkType linkType
                && RevitParameterUtils.GetIntegerParameter(linkType, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 0) == 1))
        {
            return true;
        }

        _reportService.AddMessage(ResultType.Error, Localizations.Error_MissingRoomBoundingLink);
        return false;
    }

    public Dictionary<ElementId, (string number, string name)> GetNumbersAndNames(Document document, SpatialElementType spatialElementType)
    {
        return GetRevitSpatialElements(document, spatialElementType).ToDictionary(x => x.Id, GetNumberAndName);
    }

    /// <summary>
    /// Revit's name of a room or space ends with its number ("Office 101"), which is cut off here.
    /// </summary>
    public (string number, string name) GetNumberAndName(SpatialElement spatialElement)
    {
        string number = spatialElement.Number ?? string.Empty;
        return (number, SpaceParameterUpdateModel.SanitizeName(spatialElement.Name ?? string.Empty, number));
    }

    /// <summary>
    /// An element linked to the record's GUID matches first; otherwise an element not linked to any
    /// GUID whose number and name equal the record's.
    /// </summary>
    public bool SpatialElementExists(Document document, SpatialElementType spatialElementType, List<SpatialElement> existingSpatialElements,
        Dictionary<ElementId, (string number, string name)> spaceIds, SpaceRoomInformation sri, out SpatialElement mappableSpace)
    {
        mappableSpace = existingSpatialElements.FirstOrDefault(x => GetMC3Guid(x, out var guid) && guid == sri.guid)
            ?? existingSpatialElements.FirstOrDefault(x => spaceIds.TryGetValue(x.Id, out var numberAndName)
                && numberAndName.number == sri.number && numberAndName.name == sri.name && !GetMC3Guid(x, out _));
        return mappableSpace != null;
    }

    /// <summary>
    /// Changed when the space is on another level, is not placed inside the record's outline, or
    /// when a corner of its boundary and of the outline have no counterpart on the other side.
    /// A record whose geometry cannot be built gives false.
    /// </summary>
    public bool HasSpaceGeometryChanged(Space space, SpaceRoomInformation sri)
    {
        var geometry = GetSpaceGeometry(space.Document, sri);
        if (geometry == null)
        {
            return false;
        }

        if (geometry.Item3.Id != space.LevelId || space.Location is not LocationPoint location
            || !geometry.Item2.IsPointInside(new UV(location.Point.X, location.Point.Y)))
        {
            return true;
        }

        double tolerance = space.Document.Application.ShortCurveTolerance;
        List<UV> boundaryPoints = space.GetBoundarySegments(new SpatialElementBoundaryOptions())
            .SelectMany(loop => loop.SelectMany(segment => segment.GetCurve().Tessellate()))
            .Select(x => new UV(x.X, x.Y)).ToList();
        List<UV> outlinePoints = geometry.Item2.Vertices.Concat(geometry.Item2.Holes?.SelectMany(x => x) ?? []).ToList();

        return !outlinePoints.All(x => boundaryPoints.Any(y => x.IsAlmostEqualTo(y, tolerance)))
            || !boundaryPoints.All(x => outlinePoints.Any(y => x.IsAlmostEqualTo(y, tolerance)));
    }

    /// <summary>
    /// The insert point is the record's text position when it lies inside the outline, otherwise
    /// the outline's centroid. Null when the outline has fewer than three points, the storey has
    /// no level or no point inside is found.
    /// </summary>
    public Tuple<UV, Polygon, Level> GetSpaceGeometry(Document document, SpaceRoomInformation sri)
    {
        var mcSpace = sri.mcSpace;
        if (mcSpace?.BorderPts == null || mcSpace.BorderPts.Count < 3)
        {
            return null;
        }

        Level level = _levelService.GetDesignModelStoreyById(document, mcSpace.StoreyId)?.Level;
        if (level == null)
        {
            return null;
        }

        var polygon = new Polygon(mcSpace.BorderPts.Select(ToDocumentUV).ToList(),
            mcSpace.BorderHoles?.Select(hole => hole.Select(ToDocumentUV).ToList()).ToList());

        UV insertPoint = mcSpace.TxtPos != null ? ToDocumentUV(mcSpace.TxtPos) : null;
        if (insertPoint == null || !polygon.IsPointInside(insertPoint))
        {
            insertPoint = polygon.GetCentroid(document, out _);
        }

        return insertPoint == null ? null : Tuple.Create(insertPoint, polygon, level);

        static UV ToDocumentUV(Gm2dPoint point)
        {
            XYZ xyz = new GmPoint(point.X, point.Y, 0).CreateTransformedXYZ(UnitTypeId.Millimeters);
            return new UV(xyz.X, xyz.Y);
        }
    }

    public SpatialElement CreateSpatialElement(Document document, SpatialElementType spatialElementType, SpaceRoomInformation sri)
    {
        var geometry = GetSpaceGeometry(document, sri);
        SpatialElement spatialElement = geometry == null ? null
            : spatialElementType == SpatialElementType.Room
                ? document.Create.NewRoom(geometry.Item3, geometry.Item1)
                : document.Create.NewSpace(geometry.Item3, geometry.Item1);

        if (spatialElement == null)
        {
            string error = spatialElementType == SpatialElementType.Room ? Localizations.Error_RoomCreationFailed : Localizations.Error_SpaceCreationFailed;
            _reportService.AddMessage(ResultType.MC3Error, $"{error} ({sri.number} {sri.name})");
            return null;
        }

        spatialElement.Number = sri.number;
        spatialElement.Name = sri.name;
        return spatialElement;
    }

    /// <summary>
    /// Moves the element's insert point into the record's outline; a room also gets its
    /// separation lines drawn again. An element that is not placed, or whose level differs from
    /// the record's, is not updated.
    /// </summary>
    public bool UpdateSpatialElementGeometry(SpatialElement spatialElement, SpaceRoomInformation sri)
    {
        Document document = spatialElement.Document;
        var geometry = GetSpaceGeometry(document, sri);
        if (geometry == null || geometry.Item3.Id != spatialElement.LevelId || spatialElement.Location is not LocationPoint location)
        {
            return false;
        }

        if (spatialElement is Room)
        {
            DeleteRoomBoundaries(document, spatialElement.Id.ToString());
            if (!CreateRoomBoundary(document, spatialElement.Id, sri))
            {
                return false;
            }
        }

        location.Point = new XYZ(geometry.Item1.U, geometry.Item1.V, location.Point.Z);
        return true;
    }

    /// <summary>
    /// A separation line is used when it bounds some room; the others are deleted.
    /// </summary>
    public bool DeleteObsoleteRoomBoundaries(Document document)
    {
        var usedIds = GetRevitRooms(document)
            .SelectMany(room => room.GetBoundarySegments(new SpatialElementBoundaryOptions()).SelectMany(loop => loop))
            .Select(segment => segment.ElementId).ToHashSet();
        var obsoleteIds = GetRoomSeparationLines(document).Where(x => !usedIds.Contains(x.Id)).Select(x => x.Id).ToList();
        return DeleteRoomSeparationLines(document, obsoleteIds);
    }

    /// <summary>
    /// Draws the record's outline and holes as separation lines in the floor plan of its level.
    /// Each line stores the record's GUID and roomId, which DeleteRoomBoundaries looks for.
    /// </summary>
    public bool CreateRoomBoundary(Document document, ElementId roomId, SpaceRoomInformation sri)
    {
        string roomInfo = $" ({sri.number} {sri.name})";
        var geometry = GetSpaceGeometry(document, sri);
        if (geometry == null)
        {
            _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_RoomBoundaryCreationFailed}{roomInfo}");
            return false;
        }

        ViewPlan view = _levelService.GetFloorPlanViewForLevel(geometry.Item3);
        if (view == null)
        {
            _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_MissingPlanView}: {geometry.Item3.Name}");
            return false;
        }

        if (!RevitUtils.EnsureWorkplane(view))
        {
            _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_MissingSketchPlane}: {view.Name}");
            return false;
        }

        ModelCurveArray lines;
        try
        {
            lines = document.Create.NewRoomBoundaryLines(view.SketchPlane, geometry.Item2.GetAsCurveArrayOnLevel(geometry.Item3), view);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            _reportService.AddMessage(ResultType.MC3Error, $"{Localizations.Error_RoomBoundaryCreationFailed}{roomInfo}");
            return false;
        }

        foreach (ModelCurve line in lines)
        {
            new MC3DataStorage(line)
            {
                MC3Guid = sri.guid,
                LinkedElementId = roomId.ToString()
            }.SaveSettings();
        }

        return true;
    }

    public void DeleteRoomBoundaries(Document document, string roomId)
    {
        var lineIds = GetRoomSeparationLines(document).Where(x =>
        {
            var dataStorage = new MC3DataStorage(x);
            return !dataStorage.IsEmpty && dataStorage.LinkedElementId == roomId;
        }).Select(x => x.Id).ToList();
        DeleteRoomSeparationLines(document, lineIds);
    }

    public bool LinkToMC3Room(SpatialElement spatialElement, string mc3Guid)
    {
        Parameter parameter = spatialElement.get_Parameter(ParameterId.MC3Guid);
        // The parameter is bound to the element's category the first time an element of it is linked.
        if (parameter == null)
        {
            var category = spatialElement is Room ? BuiltInCategory.OST_Rooms : BuiltInCategory.OST_MEPSpaces;
            if (!RevitParameterUtils.AddSharedProjectParameter(spatialElement.Document, ParameterId.MC3Guid, GroupTypeId.IdentityData, false, category, out var result))
            {
                _reportService.Append(result);
                return false;
            }
            parameter = spatialElement.get_Parameter(ParameterId.MC3Guid);
        }

        return parameter != null && parameter.Set(mc3Guid);
    }

    public bool RemoveLinkToMC3Room(SpatialElement spatialElement)
    {
        Parameter parameter = spatialElement.get_Parameter(ParameterId.MC3Guid);
        return parameter != null && parameter.Set(string.Empty);
    }

    public bool GetMC3Guid(SpatialElement spatialElement, out string mc3Guid)
    {
        mc3Guid = RevitParameterUtils.GetStringParameter(spatialElement, ParameterId.MC3Guid, string.Empty) ?? string.Empty;
        return mc3Guid.Length > 0;
    }

    private static List<ModelCurve> GetRoomSeparationLines(Document document)
    {
        return new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_RoomSeparationLines)
            .WhereElementIsNotElementType().OfType<ModelCurve>().ToList();
    }

    private bool DeleteRoomSeparationLines(Document document, List<ElementId> lineIds)
    {
        if (lineIds.Count == 0)
        {
            return true;
        }

        try
        {
            document.Delete(lineIds);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            _reportService.AddMessage(ResultType.MC3Error, Localizations.Error_RoomBoundaryDeleteFailed);
            return false;
        }

        return true;
    }
}
