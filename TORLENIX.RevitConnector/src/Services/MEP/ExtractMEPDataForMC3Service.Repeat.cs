/*
 * Builds the export parameters for one MEP document. If storeys are requested, it first checks
 * that at least one building storey exists. It then reads the project info and runs either the
 * ventilation or the piping extraction, depending on the discipline. The results are packed
 * together with the file's save time and names. A failed check adds an error message to the report
 * service and returns null, and the storey check runs before the project info is read.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.QuariLia.Common.Utils;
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
using DisciplineId = TORLENIX.RevitConnector.Enums.DisciplineId;

namespace TORLENIX.RevitConnector.Services.MEP
{
    public class ExtractMEPDataForMC3Service : IExtractMEPDataForMC3Service
    {
        private readonly IRevitProject _revitProject;
        private readonly ILevelService _levelService;
        private readonly IMEPExtractorService _MEPExtractorService;
        private readonly IReportService _reportService;

        public ExtractMEPDataForMC3Service(IRevitProject revitProject, ILevelService levelService, IMEPExtractorService MEPExtractorService, IReportService reportService)
        {
            _revitProject = revitProject;
            _levelService = levelService;
            _MEPExtractorService = MEPExtractorService;
            _reportService = reportService;
        }

        /// <summary>
        /// Returns null after reporting an error, so callers must check the result. When
        /// extractStoreys is false, no storeys are read and Stories stays an empty list.
        /// </summary>
        public ExportToMC3Parameters ExtractExportData(Document mepDocument, ExportToMC3Options exportOptions, bool extractStoreys)
        {
            List<BuildingStoreyData> stories = new List<BuildingStoreyData>();

            if (extractStoreys)
            {
                stories = _levelService.GetTransformedBuildingStories(mepDocument);
                // Any is false on an empty list, so a document with no storeys at all also fails
                // here, not only one whose storeys are all non-building ones.
                if (!stories.Any(x => x.IsBuildingStory))
                {
                    _reportService.AddMessage(ResultType.Error, Localizations.Error_StoreysMissing);
                    return null;
                }
            }

            RevitProjectInfo projInfo = _revitProject.GetProjectInfo(mepDocument);
            if (projInfo == null)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_MissingProjectInfo);
                return null;
            }

            // Starts empty and stays empty for any discipline other than Ventilation or Piping; in
            // that case both collection results below are also replaced by new empty ones.
            Dictionary<string, EntityClassCollectInformation> elementInfo = new Dictionary<string, EntityClassCollectInformation>();

            VentCollectionResult extractedVentElements = null;
            PipeCollectionResult extractedPipeElements = null;

            if (exportOptions.DisciplineId == DisciplineId.Ventilation)
            {
                extractedVentElements = _MEPExtractorService.ExtractVentilationElements(mepDocument);
                // Replaces the empty dictionary with the one the ventilation result produces.
                elementInfo = extractedVentElements.GetExtractInformation();
            }
            else if (exportOptions.DisciplineId == DisciplineId.Piping)
            {
                extractedPipeElements = _MEPExtractorService.ExtractPipingElements(mepDocument);
                var pipeElementInfo = extractedPipeElements.GetExtractInformation();
                // Copies the piping statistics into the empty dictionary; because the target
                // starts empty and the source keys are unique, Add cannot hit a duplicate key
                // here.
                foreach (var kvp in pipeElementInfo)
                {
                    elementInfo.Add(kvp.Key, kvp.Value);
                }
            }

            // Null options and missing extraction results are replaced with empty strings and
            // empty collections, so consumers of the parameters never see null in these members.
            ExportToMC3Parameters exportToMC3Parameters = new ExportToMC3Parameters
            {
                DisciplineId = exportOptions.DisciplineId,
                Stories = stories,
                RevisionDescription = exportOptions.RevisionDescription ?? string.Empty,
                DesignModelId = exportOptions.DesignModelId ?? string.Empty,
                VentElements = extractedVentElements ?? new VentCollectionResult(),
                PipeElements = extractedPipeElements ?? new PipeCollectionResult(),
                RevitProjectInfo = projInfo,
                RevitFileSaveTime = GetRvtFileSaveTime(mepDocument),
                RevitFileNameWithoutPath = Path.GetFileNameWithoutExtension(mepDocument.PathName),
                RevitFileName = Path.GetFileName(mepDocument.PathName),
                EntityStatistics = elementInfo
            };

            return exportToMC3Parameters;
        }

        /// <summary>
        /// Uses the file's last write time in local time. It falls back to the current local time
        /// when no file exists at the document's path.
        /// </summary>
        private DateTime GetRvtFileSaveTime(Document document)
        {
            if (!File.Exists(document.PathName))
            {
                return DateTime.Now;
            }

            return File.GetLastWriteTime(document.PathName);
        }
    }
}
