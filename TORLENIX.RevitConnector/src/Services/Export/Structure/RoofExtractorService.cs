/*
 * Collects every non-type roof-category element from a Revit document and turns each one into an
 * McRoof with a storey id, a storey-relative position and geometry. The storey is resolved first;
 * a roof without one is reported as an error and dropped. Footprint roofs that have curtain grids
 * get their geometry from the curtain grid geometry service, while every other roof is
 * triangulated from its fine-detail geometry. In both paths the position passed in is in
 * millimetres, and the final position Z is made relative to the storey elevation and the reference
 * level offset.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

public class RoofExtractorService : IRoofExtractorService
{
    /// <summary>
    /// Fallback colour for curtain grid panel parts whose own geometry definition has no Rgb;
    /// non-panel parts without a colour keep a null Rgb.
    /// </summary>
    private static readonly Rgb PanelColor = new() { R = 0, G = 128, B = 192, A = 0.098 };

    private readonly ISolidTriangulatorService _triangulatorService;
    private readonly ICurtainGridGeometryService _curtainGridGeometryService;
    private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
    private readonly IRevitMaterialService _revitMaterialService;
    private readonly ILevelService _levelService;
    private readonly IReportService _reportService;

    public RoofExtractorService(
        ISolidTriangulatorService triangulatorService,
        ICurtainGridGeometryService curtainGridGeometryService,
        IFilteredElementCollectorFactory filteredElementCollectorFactory,
        IRevitMaterialService revitMaterialService,
        ILevelService levelService,
        IReportService reportService)
    {
        _triangulatorService = triangulatorService;
        _curtainGridGeometryService = curtainGridGeometryService;
        _filteredElementCollectorFactory = filteredElementCollectorFactory;
        _revitMaterialService = revitMaterialService;
        _levelService = levelService;
        _reportService = reportService;
    }

    public List<McRoof> ExtractRoofGeometries(Document document)
    {
        using var roofsCollector = _filteredElementCollectorFactory
            .CreateElementCollector(document, true, BuiltInParameter.ELEM_CATEGORY_PARAM_MT);
        var roofs = roofsCollector
            .WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Roofs))
            .WhereElementIsNotElementType()
            .ToList();

        // A roof whose storey lookup fails comes back null and is removed by OfType<McRoof>, so
        // the result can hold fewer items than were collected.
        return roofs.Select((roof, index) => GetCeilingElementGeometry(roof, index, roofs.Count))
            .OfType<McRoof>()
            .ToList();
    }

    /// <summary>
    /// The storey is looked up before any geometry work, so a roof without a storey costs only a
    /// report message.
    /// </summary>
    private McRoof? GetCeilingElementGeometry(Element ceiling, int index, int ceilingsCount)
    {
        var storey = GetCeilingStorey(ceiling);
        if (storey == null)
        {
            _reportService.AddMessage(ResultType.Error, Localizations.Error_ElementsStoreyMissing, ceiling);
            return null;
        }

        var (storeyId, referenceOffset, storeyZ) = storey.Value;

        var position = GetCeilingPosition(ceiling);
        
        // Only a FootPrintRoof with a non-null CurtainGrids takes the curtain grid path, with
        // angle 0. Any other roof, or a footprint roof without grids, is triangulated.
        var geometry = ceiling is FootPrintRoof fpRoof && fpRoof.CurtainGrids is not null
            ? GetCurtainGridSystemRoofGeometry(fpRoof, position.ConvertToPointInMm(), 0)!
            : GetTriangularizedRoofGeometry(position.ConvertToPointInMm(), ceiling)!;
        
        var localPosition = position.CreateTransformedPosition(XYZ.BasisX);
        // Position Z is the roof level offset converted to millimetres, minus the storey Z and the
        // reference offset, rounded to three decimals. For example, 3500 mm on a storey at 3000
        // with an offset of 200 gives 300.
        localPosition.Point.Z = Math.Round(UnitUtils.ConvertFromInternalUnits(position.Z, UnitTypeId.Millimeters) - storeyZ - referenceOffset, 3);
        
        return new McRoof
        {
            EntityId = ceiling.GetElementExportId(),
            StoreyId = storeyId,
            Position = localPosition,
            AdvancedGeometryDefinition = geometry.AdvancedGeometryDefinition,
            AdvancedGeometryDefinitions = geometry.AdvancedGeometryDefinitions,
            GeometryDefinition = geometry.GeometryDefinition
        };
    }
    
    /// <summary>
    /// X and Y come from the LocationPoint, or the origin when the element has no point location. Z
    /// is replaced by the roof level offset parameter, so the returned Z is that offset in internal
    /// units, not an absolute elevation.
    /// </summary>
    private XYZ GetCeilingPosition(Element ceiling)
    {
        var point = ceiling.Location as LocationPoint;
        var position = point?.Point ?? XYZ.Zero;
        var zOffset = ceiling.GetDoubleParameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
        
        return position.WithZ(zOffset);
    }
    
    /// <summary>
    /// Asks the level service using FAMILY_LEVEL_PARAM. Returns null when no storey is found,
    /// otherwise the storey id, the reference level offset and the storey's Z.
    /// </summary>
    private (string storeyId, double referenceOffset, double storeyZ)? GetCeilingStorey(Element ceiling)
    {
        var storeyData = _levelService.GetBuildingStoryByElementParametersOrPosition(
            ceiling, [BuiltInParameter.FAMILY_LEVEL_PARAM]);

        return storeyData == null 
            ? null 
            : (storeyData.StoreyId, storeyData.ReferenceLevelOffset, storeyData.StoreyData.BuildingStorey.Position.Z);
    }

    /// <summary>
    /// Flattens the parts of all curtain grids into one list. Each part's definition goes into
    /// AdvancedGeometryDefinitions, and a matching reference (id plus colour) goes into
    /// GeometryReferences in the same order, so the two lists line up index by index. The single
    /// AdvancedGeometryDefinition is left unset.
    /// </summary>
    private RoofGeometryResult GetCurtainGridSystemRoofGeometry(FootPrintRoof fpRoof, XYZ position, double angle)
    {
        var curtainGridPartsGeometry = fpRoof.CurtainGrids.Cast<CurtainGrid>()
            .ToList()
            .SelectMany(cg => _curtainGridGeometryService.ExtractCurtainGridGeometry(cg, fpRoof.Document, position, angle))
            .ToList();

        return new RoofGeometryResult
        {
            AdvancedGeometryDefinitions = curtainGridPartsGeometry.Select(x => x.GeometryDefinition).ToList(),
            GeometryDefinition = new GeometryDefinition
            {
                GeometryReferences = curtainGridPartsGeometry
                    .Select(x => new GeometryReference
                    {
                        Id = x.GeometryDefinition.EntityId,
                        Rgb = x.GeometryDefinition.Rgb ?? (x.IsPanel ? PanelColor : null)
                    })
                    .ToList()
            }
        };
    }

    /// <summary>
    /// Fills the single AdvancedGeometryDefinition with one triangle mesh, plus one reference
    /// coloured from the element's material. AdvancedGeometryDefinitions stays unset, which is the
    /// opposite of the curtain grid path.
    /// </summary>
    private RoofGeometryResult? GetTriangularizedRoofGeometry(XYZ position, Element ceiling)
    {
        var geometry = ceiling.GetGeometryWithFineDetailLevel();
        var (vertices, indexes) = _triangulatorService.GetTriangulationGeometry(geometry);
        
        // Only the first geometry object is checked. If it is a GeometryInstance, its transform is
        // applied to every vertex; otherwise the identity is used.
        var transform = geometry.FirstOrDefault() is GeometryInstance instance ? instance.Transform : Transform.Identity;
        // position is already in millimetres here, so its Z is subtracted directly from each
        // global vertex to make the mesh heights relative to the roof position.
        vertices = vertices.Select(v => v.GetGlobalPointMm(transform, globalPt => 
            globalPt.WithZ(globalPt.Z - position.Z))).ToList();
        
        var geometryDefinition = vertices.CreateTriangleMesh(indexes);
        
        return new RoofGeometryResult
        {
            AdvancedGeometryDefinition = geometryDefinition,
            GeometryDefinition = new GeometryDefinition
            {
                GeometryReference = new GeometryReference { Id = geometryDefinition.EntityId },
                Rgb = _revitMaterialService.GetColor(ceiling)
            }
        };
    }
}
