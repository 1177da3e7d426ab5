/*
 * Turns Revit rooms into SpaceData records that pair an McSpace with a RoomState and the source
 * room. CheckRoom builds a light McSpace holding only ids and the level offset, while ExtractRoom
 * adds number and name, tag position, dimensions, occupancy, storey, boundary outline, holes and
 * one property set. Both classify the room through GetRoomState. Boundaries are read at the finish
 * face: the first loop becomes the outer border and each later loop a hole, with every curve
 * tessellated into straight pieces whose endpoints become millimetre 2D points. Dimensions and
 * storey lookup come from the two injected services.
 */
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Interfaces.Rooms;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Models.Revit;
using TORLENIX.RevitConnector.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace TORLENIX.RevitConnector.Services.Rooms;

public class RevitRoomExtractor : IRevitRoomExtractor
{
    private readonly IRoomDimensionsCalculator _roomDimensionsCalculator;
    private readonly ILevelService _levelService;

    public RevitRoomExtractor(
        IRoomDimensionsCalculator roomDimensionsCalculator,
        ILevelService levelService)
    {
        _roomDimensionsCalculator = roomDimensionsCalculator;
        _levelService = levelService;
    }

    /// <summary>
    /// Takes the storey id straight from the export id of the room's LevelId, whereas ExtractRoom
    /// resolves it through the level service.
    /// </summary>
    public SpaceData CheckRoom(Room room)
    {
        var mcSpace = new McSpace
        {
            EntityId = GlobalId.Format(ExportUtils.GetExportId(
                room.Document,
                room.Id)),
            StoreyId = GlobalId.Format(ExportUtils.GetExportId(
               room.Document,
               room.LevelId)),
            LevelOffsetMm = RevitUnitUtils.ConvertFromInternalUnitsLengthMm(room.BaseOffset, 2)
        };

        return new SpaceData(mcSpace, GetRoomState(room), room);
    }

    /// <summary>
    /// Missing number or name parameters fall back to empty strings, and the call throws
    /// InvalidOperationException when the level service resolves no storey.
    /// </summary>
    public SpaceData ExtractRoom(Room room, List<RoomTag> roomTags)
    {
        var roomCode = RevitParameterUtils.GetStringParameter(room, BuiltInParameter.ROOM_NUMBER, string.Empty);
        var roomDescription = RevitParameterUtils.GetStringParameter(room, BuiltInParameter.ROOM_NAME, string.Empty);

        var roomTextPosition = GetTextPosition(room, roomTags);
        var roomDimensions = _roomDimensionsCalculator.CalculateDimensions(room);
        // Occupancy is derived from the calculator's area, so an explicit occupant count or a
        // per-occupant area parameter decides the result.
        var roomPersonCapacity = GetNumberOfPersonsInRoom(room, roomDimensions.AreaM2);
        var (innerBoundary, innerBoundaryLoops) = GetRoomInnerBoundaries(room);
        var levelOffsetMm = RevitUnitUtils.ConvertFromInternalUnitsLengthMm(room.BaseOffset, 2);
        var buildingStorey = GetRoomStorey(room) ??
                             throw new InvalidOperationException(
                                 $"No storey found for room with id {room.Id.Value}");

        // A room without boundary loops yields null outline and holes, which become empty lists
        // here.
        var mcSpace = new McSpace
        {
            BorderPts = innerBoundary?.ToList() ?? [],
            EntityId = RevitUtils.GetElementExportId(room),
            StoreyId = buildingStorey,
            BorderHoles = innerBoundaryLoops?.ToList() ?? [],
            Psets = GetPropertySets(room, roomDimensions.HeightM, roomCode, roomDescription, roomDimensions.AreaM2,
                roomPersonCapacity),
            TxtPos = roomTextPosition,
            LevelOffsetMm = levelOffsetMm,
            HeightMm = roomDimensions.HeightM * 1000
        };

        return new SpaceData(mcSpace, GetRoomState(room), room);
    }

    /// <summary>
    /// Uses the first tag whose room has the same Id; when no tag in the list refers to this room
    /// the result is null.
    /// </summary>
    private Gm2dPoint GetTextPosition(Room room, List<RoomTag> roomTags)
    {
        var roomTag = roomTags.FirstOrDefault(roomTag => roomTag.Room?.Id == room.Id);
        Gm2dPoint? textPos = roomTag is not null ? MC3GeometryUtils.CreateTransformedGm2dPoint(roomTag.TagHeadPosition, UnitTypeId.Millimeters) : null;
        return textPos;
    }

    private string? GetRoomStorey(Room room)
    {
        // Passes an empty collection as the second argument and yields null when the service finds
        // no level info.
        var roomLevelInfo = _levelService.GetBuildingStoryByElementParametersOrPosition(room, []);
        return roomLevelInfo?.StoreyId;
    }

    /// <summary>
    /// Order matters: any positive area counts as placed, no location means not placed, a located
    /// zero-area room without boundary segments is not enclosed, and a located zero-area room that
    /// still has segments is treated as redundant.
    /// </summary>
    private RoomState GetRoomState(Room room)
    {
        if (room.Area > 0) return RoomState.Placed;
        if (room.Location == null) return RoomState.NotPlaced;

        var boundarySegments = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
        if (boundarySegments is null || boundarySegments.Count == 0) return RoomState.NotEnclosed;

        return RoomState.Redundant;
    }

    private int? GetNumberOfPersonsInRoom(Room room, double roomAreaM2)
    {
        // The -1 default marks a missing parameter, so an explicit 0 is still returned as a valid
        // count.
        var nPerson = RevitParameterUtils.GetIntegerParameter(room, BuiltInParameter.ROOM_OCCUPANCY_NUMBER, -1);
        if (nPerson >= 0)
        {
            return nPerson;
        }

        // Calculate the number of persons in the room depending on its area and the occupant load factor, rounding up
        var occupantLoadFactorM2 = RevitParameterUtils.GetDoubleAreaParameterM2(room, BuiltInParameter.ROOM_OCCUPANCY_AREA_PER_OCCUPANT, 0);
        // The negated comparison also rejects NaN as well as zero or negative factors. Example:
        // 23.5 m² at 10 m² per occupant gives ceil(2.35) = 3 persons.
        if (!(occupantLoadFactorM2 > 0))
        {
            return null;
        }

        return (int)Math.Ceiling(roomAreaM2 / occupantLoadFactorM2);
    }

    /// <summary>
    /// Builds one property set; nPersons may be null and the height is written as null unless it is
    /// positive.
    /// </summary>
    private List<McPropertySet> GetPropertySets(
        Room room,
        double heightM,
        string roomCode,
        string roomDescription,
        double areaM2,
        int? nPersons)
    {
        return
        [
            new McPropertySet
            {
                PSetId = "ARC_BSD",
                Desc = "Arc",
                DcId = "ARC",
                Sts = "I",
                Props =
                [
                    new McProperty
                    {
                        Id = "nPerson",
                        V = nPersons
                    },
                    new McProperty
                    {
                        Id = "Afloor_m2",
                        V = areaM2
                    },
                    new McProperty
                    {
                        Id = "ifcGuid",
                        V = RevitUtils.GetElementExportId(room)
                    },
                    new McProperty
                    {
                        Id = "roomHeight_m",
                        V = heightM > 0 ? heightM : null
                    },
                    new McProperty
                    {
                        Id = "spaceCode",
                        V = roomCode
                    },
                    new McProperty
                    {
                        Id = "spaceDesc",
                        V = roomDescription
                    },
                ]
            }
        ];
    }

    private (List<Gm2dPoint>? innerBoundary, List<List<Gm2dPoint>>? innerBoundaryLoops) GetRoomInnerBoundaries(
        SpatialElement room)
    {
        // Finish places the boundary on the finish faces of bounding elements rather than on their
        // centre or core lines.
        var options = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        };
        var roomBoundarySegments = room.GetBoundarySegments(options);
        var (boundaryPoints, extraPointLists) = ExtractBoundaryPoints(roomBoundarySegments, room.Document);
        return (boundaryPoints, extraPointLists);
    }

    /// <summary>
    /// Uses the segment's own ElementId, falls back to the element found by a ray along the curve,
    /// and throws if neither exists; height is always 0.0 and the element id is carried but not
    /// read by GetBoundaryPoints.
    /// </summary>
    private List<(XYZ StartPoint, XYZ EndPoint, double CurveHeight, ElementId CurveElementId)>
        GetBoundarySegmentInfos(BoundarySegment segment, Document document)
    {
        var curve = segment.GetCurve();
        var elementId = segment.ElementId ?? RevitGeometryUtils.GetElementByRay(document, curve)?.Id ??
            throw new InvalidOperationException("Could not get curve segment id while fetching room boundaries");
        return GetCurvePoints(curve)
            .Select(x => (x.StartPoint, x.EndPoint, EndPointHeight: 0.0, elementId)).ToList();
    }

    private List<(XYZ StartPoint, XYZ EndPoint)> GetCurvePoints(Curve curve)
    {
        // n tessellated points give n-1 consecutive pieces, so a curve yielding fewer than two
        // points contributes nothing.
        var curvePoints = curve.Tessellate();

        // Separate into curve segment line list
        var curveSegmentList = new List<(XYZ StartPoint, XYZ EndPoint)>();
        for (var i = 0; i < curvePoints.Count - 1; i++)
        {
            var startPoint = curvePoints[i];
            var endPoint = curvePoints[i + 1];

            curveSegmentList.Add((startPoint, endPoint));
        }

        return curveSegmentList;
    }

    private (List<Gm2dPoint>? boundaryPoints, List<List<Gm2dPoint>>? extraPointLists) ExtractBoundaryPoints(
        IList<IList<BoundarySegment>> loops, Document document)
    {
        // Null or empty loops give (null, null), which ExtractRoom maps to empty lists.
        if (loops is null || loops.Count == 0)
        {
            return (null, null);
        }


        // The first loop is taken as the outer boundary.
        var roomPointsRevit = loops.First()
            .SelectMany(segment => GetBoundarySegmentInfos(segment, document))
            .ToList();

        var roomBoundaryPoints = GetBoundaryPoints(roomPointsRevit).ToList();

        // Every remaining loop becomes its own hole point list, in loop order.
        var roomInnerBoundaryPoints = loops.Skip(1).Select(loop =>
                loop.SelectMany(segment => GetBoundarySegmentInfos(segment, document)))
            .Select(x => GetBoundaryPoints(x).ToList())
            .ToList();

        return (roomBoundaryPoints, roomInnerBoundaryPoints);
    }

    /// <summary>
    /// Each piece contributes both endpoints, so pieces A→B and B→C give A, B, B, C; Distinct,
    /// using Gm2dPoint equality, collapses the shared points to A, B, C.
    /// </summary>
    private List<Gm2dPoint> GetBoundaryPoints(IEnumerable<(XYZ startPoint, XYZ endPoint, double curveHeight, ElementId curveElementId)> boundarySegments)
    {
        return boundarySegments.SelectMany(info => new List<Gm2dPoint>
        {
            MC3GeometryUtils.CreateTransformedGm2dPoint(info.startPoint, UnitTypeId.Millimeters),
            MC3GeometryUtils.CreateTransformedGm2dPoint(info.endPoint, UnitTypeId.Millimeters)
        }).Distinct().ToList();
    }
}
