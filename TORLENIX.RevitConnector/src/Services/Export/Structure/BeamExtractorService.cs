/*
 * Turns the structural framing family instances of a document into McBeam objects, each holding a
 * triangulated mesh, a storey id, a position and a material colour. For each beam the fine-detail
 * geometry is triangulated, and the lowest mesh Z helps the level service pick a storey. The
 * position and axis come from the location point or from the beam axis transform. Beams with no
 * storey are reported as errors and left out, so the returned list can be shorter than the number
 * of collected instances.
 */
using System.Collections.Generic;
using System.Linq;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Models.Geometry;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

/// <summary>
/// Service to extract beams
/// </summary>
public class BeamExtractorService : IBeamExtractorService
{
    #region Variables, Constructor and Properties

    private readonly ISolidTriangulatorService _triangulatorService;

    private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;

    private readonly IRevitMaterialService _revitMaterialService;

    private readonly ILevelService _levelService;

    private readonly IReportService _reportService;

    public BeamExtractorService(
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

    #endregion

    /// <summary>
    /// Extracts beam geometries from the document
    /// </summary>
    /// <param name="document"></param>
    /// <returns></returns>
    public List<McBeam> ExtractBeamGeometries(Document document)
    {
        using var collector = _filteredElementCollectorFactory.CreateElementCollector(document, true);

        // Only FamilyInstance elements in the structural framing category are kept.
        var beams = collector.OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();


        // GetBeamGeometryFromFamilyInstance returns null for beams without a storey, and
        // OfType<McBeam> drops those nulls.
        var beamEntities = beams.Select(beam => GetBeamGeometryFromFamilyInstance(beam)).OfType<McBeam>().ToList();
        return beamEntities;
    }

    /// <summary>
    /// Gets the beam geometry from a family instance of category structural framing
    /// </summary>
    /// <param name="beam">Beam</param>
    /// <returns></returns>
    private McBeam GetBeamGeometryFromFamilyInstance(FamilyInstance beam)
    {
        // The same fine-detail geometry feeds the triangulation and the position lookup, whose
        // highest transform can supply the origin. Min over the vertices needs at least one
        // vertex; an empty triangulation throws InvalidOperationException.
        var insulationGeometry = beam.GetGeometryWithFineDetailLevel();

        // Get the triangulation geometry for the given geometry
        var (vertices, triangleIndices) = _triangulatorService.GetTriangulationGeometry(insulationGeometry);

        // Calculate the minimum Z position in the mesh
        var z = vertices.Min(v => v.Z);

        // Get the storey information for the beam
        var storeyInformation = GetBeamStorey(beam, z);

        // A missing storey is reported with the beam attached, and the beam is skipped rather than
        // exported without a storey.
        if (storeyInformation == null)
        {
            _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Error, Localizations.Error_ElementsStoreyMissing, beam);
            return null;
        }

        var (beamPosition, beamDirection) = GetBeamPositionAndDirection(beam, insulationGeometry);

        // Create the triangle mesh representation
        var triangleMesh = RevitGeometryUtils.CreateTriangleMesh(vertices, triangleIndices);

        // Calculate the transformed position
        var position = MC3GeometryUtils.CreateTransformedPosition(beamPosition, beamDirection, null, UnitTypeId.Millimeters);
        // The Z from CreateTransformedPosition is replaced with an elevation relative to the
        // storey. The beam position Z is converted from Revit internal units to millimetres, the
        // storey elevation and the reference level offset are subtracted, and the result is
        // rounded to three decimals; 3500 mm with elevation 3000 and offset 200 gives 300.
        position.Point.Z = System.Math.Round(UnitUtils.ConvertFromInternalUnits(beamPosition.Z, UnitTypeId.Millimeters) - storeyInformation.Value.referenceLevelElevation - storeyInformation.Value.storeyOffset, 3);

        // The geometry definition points at the mesh through the mesh EntityId, which links the
        // beam to its AdvancedGeometryDefinition.
        var beamEntity = new McBeam()
        {
            EntityId = RevitUtils.GetElementExportId(beam),
            StoreyId = storeyInformation.Value.storeyId,
            Position = position,
            AdvancedGeometryDefinition = triangleMesh,
            GeometryDefinition = new GeometryDefinition()
            {
                GeometryReference = new GeometryReference()
                {
                    Id = triangleMesh.EntityId
                },
                Rgb = _revitMaterialService.GetColor(beam)
            }
        };

        return beamEntity;
    }

    /// <summary>
    /// Gets the storey relevant information for the given beam
    /// </summary>
    /// <param name="beam">Beam</param>
    /// <param name="minZInBeamGeometry">Minimum beam Z position from the geometry</param>
    /// <returns>Storey information</returns>
    private (string storeyId, double storeyOffset, double referenceLevelElevation)? GetBeamStorey(FamilyInstance beam, double minZInBeamGeometry)
    {
        // Passes the instance reference level parameter and the lowest geometry Z to the level
        // service; a null answer means no storey was resolved and is passed on as null.
        var result = _levelService.GetBuildingStoryByElementParametersOrPosition(beam, [BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM], minZInBeamGeometry);
        if (result == null)
        {
            return null;
        }

        // The elevation is the position Z of the matched building storey, and the offset is the
        // reference level offset reported by the level service.
        return (result.StoreyId, result.ReferenceLevelOffset, result.StoreyData.BuildingStorey.Position.Z);
    }

    /// <summary>
    /// Gets the transformed beam position and direction
    /// </summary>
    /// <param name="beam">Beam</param>
    /// <param name="geometry">Beam geometry</param>
    /// <returns>Transformed beam position and direction</returns>
    private static (XYZ position, XYZ direction) GetBeamPositionAndDirection(FamilyInstance beam, GeometryElement geometry)
    {
        // Defaults kept when neither branch below replaces them: the origin and the X axis.
        var beamPosition = new XYZ();
        var beamDirection = new XYZ(1, 0, 0);

        // Point-based framing takes its location point as position and keeps the X axis as
        // direction.
        if (beam.Location is LocationPoint locationPoint)
        {
            beamPosition = locationPoint.Point;
        }
        else
        {
            var beamInfo = RevitGeometryUtils.GetBeamAxisTransform(beam);

            // Position and direction change only when the axis info, its direction, its coordinate
            // system, its length and its centre point are all present; otherwise both keep their
            // defaults.
            if (beamInfo != null && beamInfo.AxisDirection != null && beamInfo.LcsAsTransform != null)
            {
                if (beamInfo.LengthMm.HasValue && beamInfo.CenterPoint != null)
                {
                    beamDirection = beamInfo.AxisDirection;

                    // The origin of the geometry's highest transform is preferred over the axis
                    // centre point when one exists.
                    var highestTransform = geometry.GetHighestTransform();
                    beamPosition = highestTransform != null
                        ? highestTransform.Origin
                        : beamInfo.CenterPoint;
                }
            }
        }

        return (position: beamPosition, direction: beamDirection);
    }
}
