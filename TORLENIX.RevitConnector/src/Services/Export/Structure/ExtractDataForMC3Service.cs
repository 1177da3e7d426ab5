/*
 * Collects what the MC3 export needs from one document and packs it into ExportToMC3Parameters
 * marked as the structural discipline. Transformed storeys are read first and must include at
 * least one building storey. Rooms with their extraction time, a fixed set of structure types and
 * the project info follow. Missing building storeys or missing project info are reported as errors
 * and yield null. The structure statistics gain a space entry, and the file names and save time
 * come from the document path.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Export.Structure;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

public class ExtractDataForMC3Service : IExtractDataForMC3Service
{
    private readonly IRevitProject _revitProject;

    private readonly IRoomExtractorService _roomExtractorService;

    private readonly IStructureExtractorService _structureExtractorService;

    private readonly ILevelService _levelService;

    private readonly IReportService _reportService;

    public ExtractDataForMC3Service(
        IRevitProject revitProject,
        IRoomExtractorService roomExtractorService,
        IStructureExtractorService structureExtractorService,
        ILevelService levelService,
        IReportService reportService)
    {
        _revitProject = revitProject;
        _roomExtractorService = roomExtractorService;
        _structureExtractorService = structureExtractorService;
        _levelService = levelService;
        _reportService = reportService;

    }

    public ExportToMC3Parameters ExtractExportData(Document document, ExportToMC3Options exportToMC3Options)
    {
        // Extract storeys
        var extractedBuildingStories = _levelService.GetTransformedBuildingStories(document);

        // Checked before rooms and structures are extracted, so nothing else runs when no storey
        // is flagged as a building storey.
        if (!extractedBuildingStories.Any(x => x.IsBuildingStory))
        {
            _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Error, Localizations.Error_StoreysMissingFromArc);
            return null;
        }

        // Extract space data
        var (scanData, timetakenForRooms) = _roomExtractorService.ExtractRooms(document);

        // Extract structures
        StructureType exportedStructureTypes =
            StructureType.Walls |
            StructureType.Windows |
            StructureType.Doors |
            StructureType.Columns |
            StructureType.CurtainWalls |
            StructureType.Floors |
            StructureType.Ceilings;

        // The structure types are fixed above and do not depend on exportToMC3Options.
        var structureCollectionResult = _structureExtractorService.ExtractStructures(document, exportedStructureTypes);

        var revitProjectInfo = _revitProject.GetProjectInfo(document);
        // Project info is checked only after room and structure extraction, whose results are
        // discarded when it is null.
        if (revitProjectInfo == null)
        {
            _reportService.AddMessage(QuariLia.Common.Utils.ResultType.Error, Localizations.Error_MissingProjectInfo);
            return null;
        }

        var entityStatistics = structureCollectionResult.GetExtractInformation();
        // Adds a space entry with the room count and the room extraction time to the statistics
        // gathered for structures.
        entityStatistics["mcSpace"] = new QuariLia.Common.Model.EntityClassCollectInformation()
        {
            ElementCount = scanData.Count,
            CollectAndCheckTimeSeconds = timetakenForRooms
        };

        // A null revision description becomes an empty string. For a path ending in Model.rvt the
        // two names are Model and Model.rvt.
        var exportInfo = new ExportToMC3Parameters
        {
            DisciplineId = DisciplineId.Structural,
            RevisionDescription = exportToMC3Options.RevisionDescription ?? string.Empty,
            Stories = extractedBuildingStories,
            Rooms = scanData,
            Structures = structureCollectionResult,
            RevitProjectInfo = revitProjectInfo,
            RevitFileSaveTime = GetRvtFileSaveTime(document),
            RevitFileNameWithoutPath = Path.GetFileNameWithoutExtension(document.PathName),
            RevitFileName = Path.GetFileName(document.PathName),
            EntityStatistics = entityStatistics,
        };

        return exportInfo;
    }

    /// <summary>
    /// Returns the file's last write time in local time, or the current local time when no file
    /// exists at the document path.
    /// </summary>
    private DateTime GetRvtFileSaveTime(Document document)
    {
        if(!File.Exists(document.PathName))
        {
            return DateTime.Now;
        }

        return File.GetLastWriteTime(document.PathName);
    }
}
