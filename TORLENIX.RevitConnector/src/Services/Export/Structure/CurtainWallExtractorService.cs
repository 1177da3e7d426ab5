/*
 * Collects walls that have a curtain grid and converts each one into an McCurtainWall built from
 * its grid parts. For each wall the storey is resolved first, and a missing storey produces a
 * warning and null. The start point of the first centre line then serves as the anchor, and the
 * direction service supplies the rotation angle and direction. The grid geometry service turns the
 * grid into part geometries, given that anchor in millimetres and the angle. Each part becomes an
 * advanced geometry definition that is also referenced by id with a colour, and walls without
 * parts are dropped.
 */
namespace TORLENIX.RevitConnector.Services.Export.Structure;

using System;
using System.Collections.Generic;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using Autodesk.Revit.DB;

public class CurtainWallExtractorService : ICurtainWallExtractorService
{
    private readonly IWallCenterLineService _lineCenterLineService;
    private readonly IWallDirectionService _wallDirectionService;
    private readonly ICurtainGridGeometryService _curtainGridGeometryService;
    private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;
    private readonly ILevelService _levelService;
    private readonly IReportService _reportService;

    public CurtainWallExtractorService(
        IWallCenterLineService lineCenterLineService,
        IWallDirectionService wallDirectionService,
        ICurtainGridGeometryService curtainGridGeometryService,
        IFilteredElementCollectorFactory filteredElementCollectorFactory,
        ILevelService levelService,
        IReportService reportService)
    {
        _lineCenterLineService = lineCenterLineService;
        _wallDirectionService = wallDirectionService;
        _curtainGridGeometryService = curtainGridGeometryService;
        _filteredElementCollectorFactory = filteredElementCollectorFactory;
        _levelService = levelService;
        _reportService = reportService;
    }

    /// <summary>
    /// Extracts curtain walls from Revit.
    /// </summary>
    /// <param name="document">The Revit document.</param>
    /// <returns>Geometry data for Revit curtain wall elements.</returns>
    public List<McCurtainWall> ExtractCurtainWallGeometries(Document document)
    {
        using var collector = _filteredElementCollectorFactory
            .CreateElementCollector(document, true, BuiltInParameter.PHASE_CREATED);

        // Curtain walls are recognised only by a non-null CurtainGrid, so any Wall that exposes a
        // grid is included whatever its type.
        var curtainWalls = collector
            .OfClass(typeof(Wall))
            .Cast<Wall>()
            .Where(w => w.CurtainGrid is not null)
            .ToList();

        // OfType removes the walls that had no storey. The Where removes those whose grid produced
        // no part geometry, so an empty grid yields no entry and no warning.
        var detectedCurtainWallsGeometry = curtainWalls
            .Select((curtainWall, index) => GetCurtainWallElementGeometry(curtainWall, index, curtainWalls.Count))
            .OfType<McCurtainWall>()
            .Where(curtainWallGeometry =>
                curtainWallGeometry.AdvancedGeometryDefinitions is { Count: > 0 })
            .ToList();

        return detectedCurtainWallsGeometry;
    }

    private McCurtainWall? GetCurtainWallElementGeometry(Wall curtainWall, int index, int curtainWallsCount)
    {
        var storey = GetWallStorey(curtainWall);
        if (storey is null)
        {
            _reportService.AddMessage(
                ResultType.Warning,
                Localizations.Error_ElementsStoreyMissing,
                curtainWall);
            return null;
        }

        // At least one centre line is expected, because First() throws on an empty sequence. The
        // start of the first line becomes the reference point for both the grid parts and the
        // position.
        var curtainWallCenterLines = _lineCenterLineService.GetCenterLines(curtainWall);
        var location = curtainWallCenterLines.First().StartPoint;

        var (angleOfRotation, direction) = _wallDirectionService.GetWallAngleAndDirection(curtainWall);

        // The same anchor point, converted to millimetres, and the wall's rotation angle are
        // handed to the grid service together with the wall's document.
        var curtainGridPartGeometries = _curtainGridGeometryService.ExtractCurtainGridGeometry(
            curtainWall.CurtainGrid,
            curtainWall.Document,
            RevitUnitUtils.ConvertToPointInMm(location),
            angleOfRotation);

        var transformedPosition =
            MC3GeometryUtils.CreateTransformedPosition(location, direction, unitType: UnitTypeId.Millimeters);
        // This uses the same storey-relative height as for columns. An anchor at 20 ft is 6096 mm,
        // and with StoreyOffset 6000 and StoreyHeight 0 the stored Z is 96.
        transformedPosition.Point.Z = Math.Round(UnitUtils.ConvertFromInternalUnits(location.Z, UnitTypeId.Millimeters) - storey.Value.StoreyOffset - storey.Value.StoreyHeight, 3);
        // Both lists are projected from curtainGridPartGeometries in the same order, so reference
        // i always points at advanced definition i. A part's own Rgb takes priority; when it is
        // null, panels get PanelColor and other parts keep null.
        return new McCurtainWall()
        {
            EntityId = RevitUtils.GetElementExportId(curtainWall),
            StoreyId = storey.Value.StoreyId,
            Position = transformedPosition,
            AdvancedGeometryDefinitions = curtainGridPartGeometries
                .Select(g => g.GeometryDefinition)
                .ToList(),
            GeometryDefinition = new GeometryDefinition()
            {
                GeometryReferences = curtainGridPartGeometries
                    .Select(g => new GeometryReference()
                    {
                        Id = g.GeometryDefinition.EntityId,
                        Rgb = g.GeometryDefinition.Rgb ?? (g.IsPanel ? PanelColor : null),
                    }).ToList(),
            },
        };
    }

    /// <summary>
    /// Retrieve storey id and offset based on either parameters or position.
    /// </summary>
    /// <param name="wall">The Wall object representing the element.</param>
    private (string StoreyId, double StoreyHeight, double StoreyOffset)? GetWallStorey(Wall wall)
    {
        // No candidate parameters are passed, unlike the column lookup, which offers the
        // base-level parameter.
        var result = _levelService.GetBuildingStoryByElementParametersOrPosition(wall,
            new List<BuiltInParameter>());
        // The tuple mapping matches the column service: ReferenceLevelOffset fills StoreyHeight
        // and the storey Z fills StoreyOffset, and the caller subtracts both.
        return result != null
            ? (result.StoreyId, result.ReferenceLevelOffset, result.StoreyData.BuildingStorey.Position.Z)
            : null;
    }

    // Revit CurtainGridPanels in a translucent blue color.
    private static readonly Rgb PanelColor = new Rgb { R = 0, G = 128, B = 192, A = 0.098 };
}
