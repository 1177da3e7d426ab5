using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

/// <summary>
/// Service for extracting stair geometries from a handled element.
/// </summary>
public class StairExtractorService : IStairExtractorService
{
    private readonly ISolidTriangulatorService _triangulatorService;
    private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
    private readonly IRevitMaterialService _revitMaterialService;
    private readonly ILevelService _levelService;
    private readonly IReportService _reportService;

    /// <summary>Initializes a new instance of the <see cref="StairExtractorService"/> class.</summary>
    /// <param name="triangulatorService">The solid triangulator service to use.</param>
    /// <param name="filteredElementCollectorFactory">The filtered element collector factory to use.</param>
    /// <param name="revitMaterialService">The Revit material service to use.</param>
    /// <param name="levelService">The Revit level service to use.</param>
    /// <param name="reportService">The report service to use for notifications and errors.</param>
    public StairExtractorService(
        ISolidTriangulatorService triangulatorService,
        IFilteredElementCollectorFactory filteredElementCollectorFactory,
        IRevitMaterialService revitMaterialService,
        ILevelService levelService,
        IReportService reportService)
    {
        _triangulatorService = triangulatorService;
        _filteredElementCollectorFactory = filteredElementCollectorFactory;
        _revitMaterialService = revitMaterialService;
        _levelService = levelService;
        _reportService = reportService;
    }

    /// <summary>
    /// Extracts stair geometries from the specified document and converts them into TORLENIX connector format.
    /// Handles both modern Revit stairs and legacy stairs elements.
    /// </summary>
    /// <param name="document">The Revit document to process.</param>
    /// <returns>A list of TORLENIX connector stair geometries.</returns>
    public List<McStair> ExtractStairGeometries(Document document)
    {
        using var stairsCollector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.VIEW_PHASE);
        var stairs = stairsCollector
            .OfCategory(BuiltInCategory.OST_Stairs)
            .OfClass(typeof(Stairs))
            .Cast<Stairs>()
            .ToList();

        using var legacyStairsCollector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.VIEW_PHASE);
        // Everything in the stairs category that is an instance but not a Stairs, FamilyInstance
        // or DirectShape is treated as a legacy stair, so no element lands in both lists.
        var legacyStairs = legacyStairsCollector
            .OfCategory(BuiltInCategory.OST_Stairs)
            .WhereElementIsNotElementType()
            .Where(element => element is not Stairs && element is not FamilyInstance && element is not DirectShape)
            .ToList();

        // Both lists share one numbering: modern stairs take indices 0 to stairs.Count - 1 and
        // legacy stairs continue from stairs.Count, so the total is the combined count.
        var stairsCount = stairs.Count + legacyStairs.Count;

        // Modern stairs come first, then legacy ones; elements whose storey cannot be resolved
        // come back as null and are dropped by OfType, so the result can be shorter than
        // stairsCount.
        return stairs.Select((s, index) => GetModernStairsElementGeometry(
            stairs: s,
            index: index,
            stairsCount: stairsCount
          ))
          .Concat(legacyStairs.Select((s, index) => GetLegacyStairElementGeometry(
            stairs: s,
            index: index + stairs.Count,
            stairsCount: stairsCount
          )))
          .OfType<McStair>()
          .ToList();
    }

    /// <summary>
    /// Extracts geometry from a legacy Revit stairs element.
    /// Legacy stairs don't support the sub-element geometry approach,
    /// so they use the simple element geometry extraction for backward compatibility.
    /// </summary>
    /// <param name="stairs">The legacy stairs element to extract geometry from.</param>
    /// <param name="index">The index of the stairs element in the collection.</param>
    /// <param name="stairsCount">The total number of stair elements being processed.</param>
    /// <returns>An TORLENIX stair representing the geometry of the provided legacy stairs element, or null on failure.</returns>
    private McStair? GetLegacyStairElementGeometry(Element stairs, int index, int stairsCount)
    {
        var storeyInfo = GetLegacyStairStoreyId(stairs);
        if (storeyInfo == null)
        {
            // The stair is reported and skipped instead of being exported without a storey.
            _reportService.AddMessage(ResultType.Failed, Localizations.Error_ElementsStoreyMissing, stairs);
            return null;
        }

        var triangleMesh = GetLegacyStairsElementGeometry(stairs);

        return new McStair
        {
            EntityId = stairs.GetElementExportId(),
            StoreyId = storeyInfo.Value.StoreyId,
            Position = MC3GeometryUtils.CreateTransformedPosition(new XYZ(0, 0, -storeyInfo.Value.ReferenceLevelOffset), new XYZ(1, 0, 0)),
            AdvancedGeometryDefinition = triangleMesh,
            GeometryDefinition = new GeometryDefinition
            {
                GeometryReference = new GeometryReference
                {
                    Id = triangleMesh?.EntityId ?? "?"
                },
                Rgb = _revitMaterialService.GetColor(stairs)
            }
        };
    }

    /// <summary>
    /// Extracts geometry from a modern Revit stair element.
    /// Modern stairs contain child sub-elements (runs, landings, supports) that are individually triangulated
    /// and grouped into a single stair TORLENIX element with multiple geometry references.
    /// </summary>
    /// <param name="stairs">The stair element to extract geometry from.</param>
    /// <param name="index">The index of the stair in the collection.</param>
    /// <param name="stairsCount">The total number of stair elements being processed.</param>
    /// <returns>An TORLENIX stair representing the geometry of the provided stair element, or null on failure.</returns>
    private McStair? GetModernStairsElementGeometry(Stairs stairs, int index, int stairsCount)
    {
        var storeyInfo = GetModernStairStoreyId(stairs);
        if (storeyInfo == null)
        {
            _reportService.AddMessage(ResultType.Failed, Localizations.Error_ElementsStoreyMissing, stairs);
            return null;
        }

        // Runs, landings and supports are triangulated one by one; each sub-element with a
        // non-empty mesh becomes its own geometry reference on the single stair.
        var subElements = stairs.GetStairsRuns()
            .Concat(stairs.GetStairsLandings())
            .Concat(stairs.GetStairsSupports())
            .Select(stairs.Document.GetElement)
            .ToList();

        // BaseElevation is in Revit internal units; it is converted to millimetres to match the
        // triangulated vertices and the height offset.
        var stairsBaseLevel = RevitUnitUtils.ConvertFromInternalUnitsLengthMm(stairs.BaseElevation);
        var heightOffset = RevitParameterUtils.GetDoubleLengthParameterMm(stairs, BuiltInParameter.STAIRS_HEIGHTOFFSET);
        
        // Sub-elements whose mesh is null or has no points are dropped here, so GeometryReferences
        // and AdvancedGeometryDefinitions stay the same length and in the same order.
        var subElementGeometries = subElements
            .Select(x => GetSubElementGeometry(x, stairsBaseLevel))
            .Where(x => x is TriangleMesh { Points: not null and { Count: > 0 } })
            .ToList();

        // The mesh Z values are relative to the stair base elevation, so the position moves the
        // stair down by the storey's reference offset and up by the stair's height offset.
        // Example: offset 3000 mm and height offset 150 mm give Z = -2850 mm.
        var stairPos = MC3GeometryUtils.CreateTransformedPosition(XYZ.Zero, XYZ.BasisX, null, UnitTypeId.Millimeters);
        stairPos.Point.Z = -storeyInfo.Value.ReferenceLevelOffset + heightOffset;

        return new McStair
        {
            EntityId = stairs.GetElementExportId(),
            StoreyId = storeyInfo.Value.StoreyId,
            Position = stairPos,
            AdvancedGeometryDefinitions = subElementGeometries,
            GeometryDefinition = new GeometryDefinition
            {
                GeometryReferences = subElementGeometries.Select(triangleMesh => new GeometryReference { Id = triangleMesh.EntityId }).ToList(),
                Rgb = _revitMaterialService.GetColor(stairs)
            }
        };
    }

    /// <summary>
    /// Gets the triangulated geometry for a legacy stairs element.
    /// </summary>
    /// <param name="stairsElement">The legacy stairs element to triangulate.</param>
    /// <returns>A triangle mesh containing vertices and indices, or null when no triangulation geometry is returned.</returns>
    private AdvancedGeometryDefinition? GetLegacyStairsElementGeometry(Element stairsElement)
    {
        var geometryElement = stairsElement.GetGeometryWithFineDetailLevel();
        var (vertices, indices) = _triangulatorService.GetTriangulationGeometry(geometryElement, false, RevitConnector.Instance.ActiveProjectTransform);
        // A stair with no triangulated vertices gets no mesh; the caller then writes "?" as the
        // geometry reference id.
        if (!vertices.Any()) { return null; }
        // The lowest vertex becomes Z = 0. Example: vertices at Z 3000 and 3180 are stored as 0
        // and 180.
        var minZ = vertices.Min(x => x.Z);
        return RevitGeometryUtils.CreateTriangleMesh(vertices.Select(pt => pt.WithZ(pt.Z - minZ)).ToList(), indices);
    }

    /// <summary>
    /// Gets the triangulated geometry for a stair sub-element (run, landing, or support).
    /// </summary>
    private AdvancedGeometryDefinition? GetSubElementGeometry(Element stairsSubElement, double stairsBaseLevel)
    {
        var geometryElement = stairsSubElement.GetGeometryWithFineDetailLevel();
        var (vertices, indices) = _triangulatorService.GetTriangulationGeometry(geometryElement, false, RevitConnector.Instance.ActiveProjectTransform);
        // Unlike the legacy path, this uses the stair's base elevation rather than the lowest
        // vertex, so every sub-element of one stair shares the same vertical origin and they stay
        // aligned with each other.
        return RevitGeometryUtils.CreateTriangleMesh(vertices.Select(pt => pt.WithZ(pt.Z - stairsBaseLevel)).ToList(), indices);
    }

    /// <summary>
    /// Gets the story ID and elevation for a legacy stair element from its level parameters or position.
    /// </summary>
    private (string StoreyId, double ReferenceLevelOffset)? GetLegacyStairStoreyId(Element stairs)
    {
        var result = _levelService.GetBuildingStoryByElementParametersOrPosition(stairs, [BuiltInParameter.STAIRS_BASE_LEVEL_PARAM]);
        return result == null ? null : (result.StoreyId, result.ReferenceLevelOffset);
    }

    /// <summary>
    /// Gets the story ID and elevation for a modern stair element from its level parameters or position.
    /// </summary>
    private (string StoreyId, double ReferenceLevelOffset)? GetModernStairStoreyId(Stairs stairs)
    {
        // The base elevation in millimetres is passed as well, which the legacy lookup does not
        // do, so the level service has an elevation to work with for modern stairs.
        var result = _levelService.GetBuildingStoryByElementParametersOrPosition(stairs,
            [BuiltInParameter.STAIRS_BASE_LEVEL_PARAM], RevitUnitUtils.ConvertFromInternalUnitsLengthMm(stairs.BaseElevation));
        return result == null ? null : (result.StoreyId, result.ReferenceLevelOffset);
    }

}
