/*
 * Gathers everything one export of an MEP model needs into a single ExportToMC3Parameters object,
 * or returns null after logging an error. Storeys (when requested) and project info are checked
 * first, so a failure there stops the export before any element extraction runs. Then the
 * ventilation or piping extractor chosen by the options' discipline runs and supplies its
 * per-entity statistics. Parts that were not extracted are filled with defaults, and the file name
 * and save time are taken from the document path.
 */
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.MEP;

public class ExtractMEPDataForMC3Service : IExtractMEPDataForMC3Service
{
    private readonly IRevitProject _revitProject;
    private readonly ILevelService _levelService;
    private readonly IMEPExtractorService _MEPExtractorService;
    private readonly IReportService _reportService;

    public ExtractMEPDataForMC3Service(
        IRevitProject revitProject,
        ILevelService levelService,
        IMEPExtractorService MEPExtractorService,
        IReportService reportService)
    {
        _revitProject = revitProject;
        _levelService = levelService;
        _MEPExtractorService = MEPExtractorService;
        _reportService = reportService;
    }

    /// <summary>
    /// Returns null only in the two error cases reported through the report service; otherwise it
    /// always returns a filled object.
    /// </summary>
    public ExportToMC3Parameters? ExtractExportData(
        Autodesk.Revit.DB.Document mepDocument,
        ExportToMC3Options exportOptions,
        bool extractStoreys)
    {
        List<BuildingStoreyData> storeys = new();
        // When storeys are not requested, the list stays empty and no storey check is made.
        if (extractStoreys)
        {
            storeys = _levelService.GetTransformedBuildingStories(mepDocument);
            // At least one level must be flagged as a building storey; a list that holds only
            // non-storey levels counts as missing.
            if (!storeys.Any(x => x.IsBuildingStory))
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_StoreysMissing);
                return null;
            }
        }

        var projectInfo = _revitProject.GetProjectInfo(mepDocument);
        if (projectInfo == null)
        {
            _reportService.AddMessage(ResultType.Error, Localizations.Error_MissingProjectInfo);
            return null;
        }

        var parameterMissingInfo = new Dictionary<string, EntityClassCollectInformation>();
        VentCollectionResult? vent = null;
        PipeCollectionResult? pipe = null;

        // For any other discipline neither extractor runs, so both element results below become
        // empty collections and the statistics dictionary stays empty.
        if (exportOptions.DisciplineId == DisciplineId.Ventilation)
        {
            vent = _MEPExtractorService.ExtractVentilationElements(mepDocument);
            parameterMissingInfo = vent.GetExtractInformation();
        }
        else if (exportOptions.DisciplineId == DisciplineId.Piping)
        {
            pipe = _MEPExtractorService.ExtractPipingElements(mepDocument);
            var pipingElementsMissingInfo = pipe.GetExtractInformation();

            // The target is a fresh dictionary and the source keys are already unique, so Add
            // cannot hit a duplicate here.
            foreach (var keyValuePair in pipingElementsMissingInfo)
            {
                parameterMissingInfo.Add(keyValuePair.Key, keyValuePair.Value);
            }
        }

        var exportToMC3Parameters = new ExportToMC3Parameters
        {
            DisciplineId = exportOptions.DisciplineId,
            Stories = storeys,
            RevisionDescription = exportOptions.RevisionDescription ?? string.Empty,
            DesignModelId = exportOptions.DesignModelId ?? string.Empty,
            VentElements = vent ?? new VentCollectionResult(),
            PipeElements = pipe ?? new PipeCollectionResult(),
            RevitProjectInfo = projectInfo,
            RevitFileSaveTime = GetRvtFileSaveTime(mepDocument),
            RevitFileNameWithoutPath = Path.GetFileNameWithoutExtension(mepDocument.PathName),
            RevitFileName = Path.GetFileName(mepDocument.PathName),
            EntityStatistics = parameterMissingInfo
        };
        return exportToMC3Parameters;
    }

    /// <summary>
    /// Falls back to the current local time when no file exists at the document path, so the export
    /// always carries a timestamp.
    /// </summary>
    private DateTime GetRvtFileSaveTime(Autodesk.Revit.DB.Document document)
    {
        if (!File.Exists(document.PathName))
        {
            return DateTime.Now;
        }

        return File.GetLastWriteTime(document.PathName);
    }
}
