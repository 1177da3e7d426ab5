using TORLENIX.QuariLia.Common.Model;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Resources;
using System.Diagnostics;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.RevitConnector.Interfaces.Common;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

/// <summary>
/// Service that delegates to wall, window and door, column, curtain wall, stair, slab, roof and beam extractors.
/// </summary>
public class StructureExtractorService : IStructureExtractorService
{
    private readonly IWallExtractorService _wallExtractorService;
    private readonly IWindowDoorExtractorService _windowDoorExtractorService;
    private readonly IColumnExtractorService _columnExtractorService;
    private readonly ICurtainWallExtractorService _curtainWallExtractorService;
    private readonly IStairExtractorService _stairExtractorService;
    private readonly ISlabExtractorService _slabExtractorService;
    private readonly IRoofExtractorService _roofExtractorService;
    private readonly IBeamExtractorService _beamExtractorService;

    /// <summary>Initializes a new instance of the <see cref="StructureExtractorService"/> class.</summary>
    /// <param name="wallExtractorService">The extractor for walls.</param>
    /// <param name="windowDoorExtractorService">The extractor for windows and doors.</param>
    /// <param name="columnExtractorService">The extractor for columns.</param>
    /// <param name="curtainWallExtractorService">The extractor for curtain walls.</param>
    /// <param name="stairExtractorService">The extractor for stairs.</param>
    /// <param name="slabExtractorService">The extractor for slabs.</param>
    /// <param name="roofExtractorService">The extractor for roofs.</param>
    /// <param name="beamExtractorService">The extractor for structural framing (beams).</param>
    public StructureExtractorService(
        IWallExtractorService wallExtractorService,
        IWindowDoorExtractorService windowDoorExtractorService,
        IColumnExtractorService columnExtractorService,
        ICurtainWallExtractorService curtainWallExtractorService,
        IStairExtractorService stairExtractorService,
        ISlabExtractorService slabExtractorService,
        IRoofExtractorService roofExtractorService,
        IBeamExtractorService beamExtractorService)
    {
        _wallExtractorService = wallExtractorService;
        _windowDoorExtractorService = windowDoorExtractorService;
        _columnExtractorService = columnExtractorService;
        _curtainWallExtractorService = curtainWallExtractorService;
        _stairExtractorService = stairExtractorService;
        _slabExtractorService = slabExtractorService;
        _roofExtractorService = roofExtractorService;
        _beamExtractorService = beamExtractorService;
    }

    /// <summary>
    /// Extracts all structures from the document and returns a collection result containing lists.
    /// </summary>
    /// <param name="document">The Revit document to extract structures from.</param>
    /// <param name="includedStructureTypes">The structure types to include in the extraction.</param>
    /// <returns>A <see cref="StructureCollectionResult"/> containing walls, openings, columns, curtain walls, stairs, floors, ceilings and beams.</returns>
    public StructureCollectionResult ExtractStructures(Document document, StructureType includedStructureTypes)
    {
        var extractTimes = new Dictionary<string, double>();
        var stopWatch = Stopwatch.StartNew();

        // Extract walls
        var mcWalls = includedStructureTypes.HasFlag(StructureType.Walls)
          ? _wallExtractorService.ExtractWallGeometries(document)
          : [];

        // The local function captures stopWatch and extractTimes. The first call comes after the
        // wall extraction, so the wall time also includes the setup before it.
        void AddExtractTimeAndRestartTimer(string elementType)
        {
            // Each entry records the seconds since the previous restart, so it holds the time for
            // that one structure type, including types that are switched off, which show close to
            // zero.
            extractTimes[elementType] = stopWatch.Elapsed.TotalSeconds;
            stopWatch.Restart();
        }

        // These keys become the names in ExtractTimes; "mcSlab" and "mcRoof" are the timings for
        // floors and ceilings.
        AddExtractTimeAndRestartTimer("mcWall");

        // Extract windows and doors
        var mcWindows = includedStructureTypes.HasFlag(StructureType.WindowsAndDoors)
          ? _windowDoorExtractorService.ExtractWindowAndDoorGeometries(document, mcWalls, StructureType.Windows)
          : [];

        AddExtractTimeAndRestartTimer("mcWindow");

        // Doors use the same WindowsAndDoors flag as windows; the Windows and Doors values only
        // choose which kind the extractor returns.
        var mcDoors = includedStructureTypes.HasFlag(StructureType.WindowsAndDoors)
          ? _windowDoorExtractorService.ExtractWindowAndDoorGeometries(document, mcWalls, StructureType.Doors)
          : [];

        AddExtractTimeAndRestartTimer("mcDoor");
        var mcColumns = includedStructureTypes.HasFlag(StructureType.Columns)
          ? _columnExtractorService.ExtractColumnGeometries(document)
          : [];

        AddExtractTimeAndRestartTimer("mcColumn");

        // Extract curtain walls
        var mcCurtainWalls = includedStructureTypes.HasFlag(StructureType.CurtainWalls)
          ? _curtainWallExtractorService.ExtractCurtainWallGeometries(document)
          : [];
        AddExtractTimeAndRestartTimer("mcCurtainWall");

        // Extract stairs
        var mcStairs = includedStructureTypes.HasFlag(StructureType.Stairs)
          ? _stairExtractorService.ExtractStairGeometries(document)
          : [];
        AddExtractTimeAndRestartTimer("mcStair");

        // Extract floors (slabs)
        var mcFloors = includedStructureTypes.HasFlag(StructureType.Floors)
          ? _slabExtractorService.ExtractSlabGeometries(document)
          : [];
        AddExtractTimeAndRestartTimer("mcSlab");

        // Extract ceilings (roofs)
        var mcCeilings = includedStructureTypes.HasFlag(StructureType.Ceilings)
          ? _roofExtractorService.ExtractRoofGeometries(document)
          : [];
        AddExtractTimeAndRestartTimer("mcRoof");

        // Extract beams (structural framing)
        var mcBeams = includedStructureTypes.HasFlag(StructureType.Beams)
          ? _beamExtractorService.ExtractBeamGeometries(document)
          : [];
        AddExtractTimeAndRestartTimer("mcBeam");

        // Return collection result with all structure lists
        return new StructureCollectionResult
        {
            Walls = mcWalls,
            WindowsAndDoors = [.. mcWindows, .. mcDoors],
            Columns = mcColumns,
            CurtainWalls = mcCurtainWalls,
            Stairs = mcStairs,
            Floors = mcFloors,
            Ceilings = mcCeilings,
            Beams = mcBeams,
            ExtractTimes = extractTimes
        };
    }
}
