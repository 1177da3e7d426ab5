/*
 * Turns every wall in a Revit document that has no curtain grid into an McWall carrying its
 * storey, a storey-relative position, exported geometry and a colour. For each wall, the storey is
 * resolved first; a wall with no storey is reported as a warning and skipped. Next come the origin
 * (the start of the first center line) and the wall angle and direction. Geometry is built as a
 * faceted B-rep when every solid allows it, otherwise as a triangle mesh, and in both cases it is
 * moved into the wall's local frame. Walls that yield no geometry are left out of the result.
 */
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Models.Revit;
using TORLENIX.RevitConnector.Utils;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.QuariLia.ApiClient.Model.Structures;

namespace TORLENIX.RevitConnector.Services.Export.Structure
{
    public class WallExtractorService : IWallExtractorService
    {
        private readonly IWallCenterLineService _lineCenterLineService;
        private readonly ISolidFacetedBRepService _facetedBRepService;
        private readonly IWallDirectionService _wallDirectionService;
        private readonly ISolidTriangulatorService _triangulatorService;
        private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
        private readonly IRevitMaterialService _revitMaterialService;
        private readonly ILevelService _levelService;
        private readonly IReportService _reportService;

        public WallExtractorService(
            IWallCenterLineService lineCenterLineService,
            ISolidFacetedBRepService facetedBRepService,
            IWallDirectionService wallDirectionService,
            ISolidTriangulatorService triangulatorService,
            IFilteredElementCollectorFactory filteredElementCollectorFactory,
            IRevitMaterialService revitMaterialService,
            ILevelService levelService,
            IReportService reportService)
        {
            _lineCenterLineService = lineCenterLineService;
            _facetedBRepService = facetedBRepService;
            _wallDirectionService = wallDirectionService;
            _triangulatorService = triangulatorService;
            _filteredElementCollectorFactory = filteredElementCollectorFactory;
            _revitMaterialService = revitMaterialService;
            _levelService = levelService;
            _reportService = reportService;
        }

        /// <summary>
        /// The collector is disposed when the using block ends. ToList runs inside the block, so
        /// both lists are complete before disposal.
        /// </summary>
        public List<McWall> ExtractWallGeometries(Document document)
        {
            using (FilteredElementCollector wallCollector = _filteredElementCollectorFactory.CreateElementCollector(
                document,
                true,
                BuiltInParameter.DOOR_NUMBER))
            {
                // Filter to only regular walls (not curtain walls) ONLY
                List<Wall> wallElements = wallCollector
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Where(wall => wall.CurtainGrid == null)
                    .ToList();

                // Select keeps the wall order and OfType removes the nulls from
                // GetWallElementGeometry, so the result can be shorter than wallElements.
                var wallGeometries = wallElements
                    .Select(wall => GetWallElementGeometry(wall))
                    .OfType<McWall>()
                    .ToList();

                return wallGeometries;
            }
        }

        /// <summary>
        /// Gets the complete wall element geometry
        /// </summary>
        private McWall? GetWallElementGeometry(Autodesk.Revit.DB.Wall wall)
        {
            var storeyInformation = GetWallStorey(wall);
            // Without a storey there is no reference elevation for Z and no StoreyId, so the wall
            // is reported and dropped.
            if (storeyInformation == null)
            {
                _reportService.AddMessage(ResultType.Warning, TORLENIX.RevitConnector.Resources.Localizations.Error_ElementsStoreyMissing, wall);
                return null;
            }

            // Get wall start point
            XYZ wallStartPoint = GetWallStartPoint(wall);

            // Get wall angle and direction
            var (angleRadians, wallDirection) = _wallDirectionService.GetWallAngleAndDirection(wall);

            // The faceted B-rep is tried first. The ??= falls back to triangulation only when it
            // returns null, which happens when a solid cannot be faceted or nothing is left after
            // merging.
            AdvancedGeometryDefinition? advancedGeometryDefinition = GetWallAsFacetedBRep(wall, wallStartPoint.ConvertToPointInMm(), angleRadians);
            advancedGeometryDefinition ??= GetWallAsTriangles(wall, wallStartPoint.ConvertToPointInMm(), angleRadians);
            if (advancedGeometryDefinition == null)
                return null;

            Position transformedPosition = MC3GeometryUtils.CreateTransformedPosition(wallStartPoint, wallDirection, null, Autodesk.Revit.DB.UnitTypeId.Millimeters);
            // The converted Z from the position is replaced. The start point's Z in millimetres
            // minus the storey elevation minus the reference level offset, rounded to 3 places:
            // 3500 − 3000 − 200 gives 300.
            transformedPosition.Point.Z = Math.Round(UnitUtils.ConvertFromInternalUnits(wallStartPoint.Z, UnitTypeId.Millimeters) - storeyInformation.Value.Elevation - storeyInformation.Value.ReferenceLevelOffset, 3);


            // GeometryReference.Id repeats the definition's EntityId, which links the reference to
            // the geometry attached to the same wall.
            McWall mc3Wall = new McWall
            {
                // Common entity properties
                EntityId = RevitUtils.GetElementExportId(wall),
                StoreyId = storeyInformation.Value.BuildingStoreyId,
                Position = transformedPosition,
                AdvancedGeometryDefinition = advancedGeometryDefinition,
                GeometryDefinition = new GeometryDefinition
                {
                    GeometryReference = new GeometryReference
                    {
                        Id = advancedGeometryDefinition.EntityId
                    },
                    Rgb = _revitMaterialService.GetColor(wall)
                },
            };

            return mc3Wall;
        }

        private XYZ GetWallStartPoint(Wall wall)
        {
            // The start of the first center line returned becomes the local origin for the
            // geometry and the position. First() throws InvalidOperationException if the service
            // returns no lines.
            return _lineCenterLineService.GetCenterLines(wall).First().StartPoint;
        }

        private (string BuildingStoreyId, double ReferenceLevelOffset, double Elevation)? GetWallStorey(Wall wall)
        {
            // An empty parameter list is passed to the level service. A null result becomes a null
            // tuple, which the caller treats as a missing storey.
            BuildingStoreyQueryResult? buildingStoreyByElementParametersOrPosition = _levelService.GetBuildingStoryByElementParametersOrPosition(wall, new List<BuiltInParameter>());
            if (buildingStoreyByElementParametersOrPosition == null)
            {
                return null;
            }
            return (
                    buildingStoreyByElementParametersOrPosition.StoreyId,
                    buildingStoreyByElementParametersOrPosition.ReferenceLevelOffset,
                    buildingStoreyByElementParametersOrPosition.StoreyData.BuildingStorey.Position.Z);
        }

        /// <summary>
        /// Fallback geometry from fine-detail triangulation. The caller passes the start point
        /// after ConvertToPointInMm, so it matches the frame used by the B-rep path.
        /// </summary>
        private AdvancedGeometryDefinition? GetWallAsTriangles(Wall wall, XYZ startPosition, double angle)
        {
            GeometryElement geomElement = wall.GetGeometryWithFineDetailLevel();

            // Get detailed triangulated geometry
            (List<XYZ> points, List<int> triangleIndices) = _triangulatorService.GetTriangulationGeometry(geomElement);

            // Moves points into the frame given by the wall origin and angle, so the mesh is
            // relative to the McWall position.
            points = RevitGeometryUtils.TransformGlobalToLocalCoordinatesWithOriginAndAngle(points, startPosition, angle);

            // Create triangle mesh
            TriangleMesh triangleMesh = RevitGeometryUtils.CreateTriangleMesh(points, triangleIndices);
            // The mesh is already built at this point. With no points it is discarded and null is
            // returned, and the caller then drops the wall.
            if (!points.Any())
            {
                return null;
            }

            return triangleMesh;
        }

        private AdvancedGeometryDefinition? GetWallAsFacetedBRep(Wall wall, XYZ startPositionMm, double angleRadians)
        {
            GeometryElement geomElement = wall.GetGeometryWithFineDetailLevel();
            List<Solid> solids = geomElement.OfType<Solid>()
                .ToList();

            // All() is true for an empty list, so a wall with no solids gets past this check. It
            // then returns null at the empty check below, and the caller triangulates instead.
            if (!solids.All(_facetedBRepService.SolidCanBeFaceted)) return null;

            var allFacetedBRepResults = solids
                .Select(x => _facetedBRepService.ExtractAsFacetedBRep(x))
                .ToList();

            List<XYZ> allPoints = [];
            List<List<List<int>>> allFaces = [];

            foreach (FacetedBRepResult facetedBRepResult in allFacetedBRepResults)
            {
                // Each solid's local vertex indices are shifted by the number of points already
                // collected. If the first solid has 8 vertices, index 0 of the second solid
                // becomes 8.
                var startIndex = allPoints.Count;
                allPoints.AddRange(facetedBRepResult.Vertices);

                foreach (int[][] facet in facetedBRepResult.Facets)
                {
                    var face = facet
                        .Select(f => f.Select(x => x + startIndex).ToList())
                        .ToList();
                    allFaces.Add(face);
                }
            }

            // The transform runs once, after every solid's vertices are merged, so the shifted
            // indices still point at the right entries.
            allPoints = RevitGeometryUtils.TransformGlobalToLocalCoordinatesWithOriginAndAngle(allPoints, startPositionMm, angleRadians);
            if (!allPoints.Any() || !allFaces.Any())
            {
                return null;
            }

            // OptimizeBRep takes both lists by ref and may replace them, so it runs after the
            // transform and before the points are flattened.
            _facetedBRepService.OptimizeBRep(ref allFaces, ref allPoints);

            // Each call creates a new GUID, so the EntityId differs on every export. Points are
            // flattened into x, y, z triples, each rounded to 3 decimals with midpoints rounded
            // away from zero.
            FacetedBrepGeometryDefinition geometryDefinition = new FacetedBrepGeometryDefinition
            {
                EntityId = GlobalId.Format(Guid.NewGuid()),
                Faces = allFaces,
                Points = allPoints.SelectMany(pt => new List<double>
                {
                    Math.Round(pt.X, 3, MidpointRounding.AwayFromZero),
                    Math.Round(pt.Y, 3, MidpointRounding.AwayFromZero),
                    Math.Round(pt.Z, 3, MidpointRounding.AwayFromZero)
                }).ToList(),
            };

            return geometryDefinition;

        }



    }
}
