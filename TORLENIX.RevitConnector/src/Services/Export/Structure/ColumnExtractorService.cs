/*
 * Collects architectural and structural column family instances from a Revit document and turns
 * each one into an McColumn with its storey, a position relative to that storey, a triangle mesh
 * and a colour. ExtractColumnGeometries gathers the instances and maps each one through
 * GetColumnGeometryFromFamilyType. That method resolves the storey first. If no storey is found,
 * it reports a warning and yields null. Otherwise the position and direction come from the
 * instance transform, the mesh from the triangulator and the colour from the material service.
 * Nulls and columns whose mesh has no points are left out of the result.
 */
namespace TORLENIX.RevitConnector.Services.Export.Structure;

using System;
using System.Collections.Generic;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using Autodesk.Revit.DB;

public class ColumnExtractorService : IColumnExtractorService
{
    /// <summary>
    /// The injected services are held for the life of the instance, and the class keeps no other
    /// state, so repeated extraction calls don't affect each other.
    /// </summary>
    private readonly ISolidTriangulatorService _triangulatorService;
    private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
    private readonly IRevitMaterialService _revitMaterialService;
    private readonly ILevelService _levelService;
    private readonly IReportService _reportService;

    public ColumnExtractorService(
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
    /// Extracts architectural and structural columns from Revit.
    /// </summary>
    /// <param name="document">The Revit document.</param>
    /// <returns>Geometry data for Revit column elements.</returns>
    public List<McColumn> ExtractColumnGeometries(Document document)
    {
        // Using a category filter to get architectural and structural columns
        ElementFilter filter = new LogicalOrFilter(
            new ElementCategoryFilter(BuiltInCategory.OST_Columns),
            new ElementCategoryFilter(BuiltInCategory.OST_StructuralColumns));

        // The collector is disposed when the method exits, and the filter chain below is evaluated
        // against it.
        using var collector = _filteredElementCollectorFactory
            .CreateElementCollector(document, true, BuiltInParameter.PHASE_CREATED);

        // The category filter alone can also match column types, which are not placed instances.
        // OfClass narrows the set to FamilyInstance objects, so the Cast that follows can't fail.
        var columns = collector.WherePasses(filter)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>().ToList();

        var columnCount = columns.Count;
        // Each column maps to an McColumn or to null. OfType drops the nulls from missing storeys.
        // The Where then drops any result whose advanced geometry is not a TriangleMesh with at
        // least one point, so columns that triangulate to nothing are omitted with no report
        // message.
        var detectedColumnsGeometry = columns
            .Select((window, index) => GetColumnGeometryFromFamilyType(window, index, columnCount))
            .OfType<McColumn>()
            .Where(windowOrDoorGeometry =>
                windowOrDoorGeometry.AdvancedGeometryDefinition is TriangleMesh { Points: not null and { Count: >0 } })
            .ToList();

        return detectedColumnsGeometry;
    }

    /// <summary>
    /// Retrieves geometry from the specified column.
    /// </summary>
    /// <param name="column">The FamilyInstance object representing the column from Revit.</param>
    /// <param name="columnCount">The total number of columns.</param>
    private McColumn? GetColumnGeometryFromFamilyType(FamilyInstance column, int index, int columnCount)
    {
        // The storey is checked before any triangulation. On failure a warning tied to the element
        // is added and null is returned, and the caller filters that null out.
        var storey = GetColumnStorey(column);
        if (storey is null)
        {
            _reportService.AddMessage(
                ResultType.Warning,
                Localizations.Error_ElementsStoreyMissing,
                column);
            return null;
        }

        var (position, windowHandOrientation) = GetColumnPositionAndDirection(column);
        var triangleMesh = _triangulatorService.GetTriangleMesh(column, StructureType.Columns);

        // Builds a millimetre position from the transform origin and the chosen direction. Its Z
        // is overwritten on the next line.
        var transformedPosition = MC3GeometryUtils
            .CreateTransformedPosition(position, windowHandOrientation, unitType: UnitTypeId.Millimeters);
        // Z becomes a height relative to the storey. The origin Z is converted from Revit internal
        // feet to millimetres, both storey values are subtracted, and the result is rounded to
        // three decimals. For example, 10 ft gives 3048 mm, and with StoreyOffset 3000 and
        // StoreyHeight 20 the stored Z is 28.
        transformedPosition.Point.Z = Math.Round(UnitUtils.ConvertFromInternalUnits(position.Z, UnitTypeId.Millimeters) - storey.Value.StoreyOffset - storey.Value.StoreyHeight, 3);
        // The plain GeometryDefinition refers to the mesh through its EntityId rather than
        // embedding it, and it carries the column colour.
        var elementGeometry = new McColumn
        {
            EntityId = RevitUtils.GetElementExportId(column),
            StoreyId = storey.Value.StoreyId,
            Position = transformedPosition,
            AdvancedGeometryDefinition = triangleMesh,
            GeometryDefinition = new GeometryDefinition
            {
                GeometryReference = new GeometryReference { Id = triangleMesh.EntityId },
                Rgb = _revitMaterialService.GetColor(column),
            },
        };

        return elementGeometry;
    }

    /// <summary>
    /// Retrieve storey id and offset based on either parameters or position.
    /// </summary>
    /// <param name="column">The FamilyInstance object representing the element.</param>
    private (string StoreyId, double StoreyHeight, double StoreyOffset)? GetColumnStorey(FamilyInstance column)
    {
        // Only the base-level parameter is offered as a candidate for finding the storey.
        var result = _levelService.GetBuildingStoryByElementParametersOrPosition(
            column,
            new List<BuiltInParameter> { BuiltInParameter.FAMILY_BASE_LEVEL_PARAM });
        // The second tuple slot is filled from ReferenceLevelOffset and the third from the
        // storey's own Z position. The caller subtracts both from the column Z, so swapping them
        // changes nothing there, but other readers of the named fields would see the swap.
        return result != null
            ? (result.StoreyId, result.ReferenceLevelOffset, result.StoreyData.BuildingStorey.Position.Z)
            : null;
    }

    /// <summary>
    /// Gets the position and handOrientation of the specified column
    /// </summary>
    /// <param name="column">The FamilyInstance object representing the column from Revit.</param>
    private static (XYZ Position, XYZ HandOrientation) GetColumnPositionAndDirection(
        FamilyInstance column)
    {
        // The total transform includes the instance's placement, so its Origin is the column
        // location in model coordinates.
        var totalTransform = column.GetTotalTransform();
        var localPosition = totalTransform.Origin;
        // The integer parameter is read with a default of 0. Any non-zero value makes the
        // direction come from the transform's Y basis instead of HandOrientation.
        var mirrored = column.GetIntegerParameter((BuiltInParameter)(-1150171), 0) != 0;
        var windowHandOrientation = mirrored ? totalTransform.BasisY : column.HandOrientation;
        return (localPosition, windowHandOrientation);
    }
}
