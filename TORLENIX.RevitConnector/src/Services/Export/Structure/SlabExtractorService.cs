/*
 * Turns every non-type floor, ramp and edge slab element into an McSlab with storey data, a
 * storey-relative position and one triangle mesh. The position comes from the LocationPoint or the
 * origin, and its Z drives both the storey lookup and the vertex shift. An element without a
 * storey is reported as an error and skipped. Slabs whose mesh ends up with no points are removed
 * from the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

public class SlabExtractorService : ISlabExtractorService
{
    private readonly ISolidTriangulatorService _triangulatorService;
    private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
    private readonly IRevitMaterialService _revitMaterialService;
    private readonly ILevelService _levelService;
    private readonly IReportService _reportService;
    
    public SlabExtractorService(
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

    public List<McSlab> ExtractSlabGeometries(Document document)
    {
        using var floorsCollector = _filteredElementCollectorFactory
            .CreateElementCollector(document, true, BuiltInParameter.ELEM_CATEGORY_PARAM_MT);
        var floors = floorsCollector
            .WherePasses(new LogicalOrFilter(
            [
                new ElementCategoryFilter(BuiltInCategory.OST_Floors),
                new ElementCategoryFilter(BuiltInCategory.OST_Ramps),
                new ElementCategoryFilter(BuiltInCategory.OST_EdgeSlab)
            ]))
            .WhereElementIsNotElementType()
            .ToList();

        // Kept only when AdvancedGeometryDefinition is a TriangleMesh with at least one point.
        // Null slabs, other definition types and empty meshes fail the test, since a null ?.Count
        // makes the comparison false.
        var floorGeometries = floors.Select(floor => GetFloorElementGeometry(floor))
            .OfType<McSlab>()
            .Where(floorGeometry =>
                (floorGeometry.AdvancedGeometryDefinition as TriangleMesh)?.Points?.Count > 0).ToList();

        return floorGeometries;
    }

    private McSlab? GetFloorElementGeometry(Element floorRampOrEdgeSlab)
    {
        var point = floorRampOrEdgeSlab.Location as LocationPoint;
        // Without a point location the origin is used, so Z is 0 for the storey lookup, the vertex
        // shift and the final position.
        var position = point?.Point ?? new XYZ();
        // position.Z is passed in internal units. The storey is looked up with no parameters, only
        // from the element and that Z.
        var floorData = GetFloorStorey(floorRampOrEdgeSlab, position.Z);
        if (floorData == null)
        {
            _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing, floorRampOrEdgeSlab);

            return null;
        }
            
        var floorGeometry = floorRampOrEdgeSlab.GetGeometryWithFineDetailLevel();
        var (vertices, indexes) =_triangulatorService.GetTriangulationGeometry(floorGeometry);

        var transform = floorGeometry.FirstOrDefault() is GeometryInstance instance ? instance.Transform : Transform.Identity;
        // Unlike the roof path, position here is in internal units, so its Z is converted to
        // millimetres before being subtracted from each global vertex.
        vertices = vertices.Select(v => v.GetGlobalPointMm(transform, globalPt => 
            globalPt.WithZ(globalPt.Z - position.Z.ConvertFromInternalUnitsLengthMm()))).ToList();
        
        var geometryDefinition = vertices.CreateTriangleMesh(indexes);
        var localPosition = position.CreateTransformedPosition(XYZ.BasisX);
        // The element Z in millimetres, minus the storey Z and the reference level offset, rounded
        // to three decimals. For example, Z 0 on a storey at 3000 with an offset of 0 gives -3000.
        localPosition.Point.Z = 
            Math.Round(UnitUtils.ConvertFromInternalUnits(position.Z, UnitTypeId.Millimeters) - floorData.Value.Position - floorData.Value.ElevationOffset,3);
        
        return new McSlab
        {
            EntityId = floorRampOrEdgeSlab.GetElementExportId(),
            StoreyId = floorData.Value.StoreyId,
            Position = localPosition,
            AdvancedGeometryDefinition = geometryDefinition,
            GeometryDefinition = new GeometryDefinition
            {
                GeometryReference = new GeometryReference{ Id = geometryDefinition.EntityId },
                Rgb = _revitMaterialService.GetColor(floorRampOrEdgeSlab)
            }
        };
    }
    
    /// <summary>
    /// In the returned tuple, Position is the storey's Z, not the element's, and ElevationOffset is
    /// the level service's reference level offset. Returns null when no storey is found.
    /// </summary>
    private (string StoreyId, double ElevationOffset, double Position)? GetFloorStorey(Element floor, double floorZ)
    {
        var storeyData = _levelService.GetBuildingStoryByElementParametersOrPosition(floor, [], floorZ);

        return storeyData == null 
            ? null 
            : (storeyData.StoreyId, storeyData.ReferenceLevelOffset, storeyData.StoreyData.BuildingStorey.Position.Z);
    }
}
