/*
 * Removes from the ventilation and piping design models of the project info the MEP elements this
 * document exports: each discipline with a design model is extracted as for the export, and the
 * same entities are sent for deletion. The report is shown at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class DeleteMEPElementsCommand : BaseCommand
    {
        /// <summary>
        /// Set at the start of each run from that run's service scope, so DeleteElements adds its
        /// messages to the same report that ExecuteCommand shows at the end.
        /// </summary>
        private IReportService _reportService;

        public override Result ExecuteCommand()
        {
            _reportService = GetService<IReportService>();
            _reportService.StartReporting();

            var projectInfo = GetService<IRevitProject>().GetProjectInfo(ActiveDocument);
            var ventDesignModelId = projectInfo?.VentDesignModelId;
            var pipeDesignModelId = projectInfo?.PipeDesignModelId;

            // True when at least one discipline has a design model. For example, with only a
            // piping id the ventilation branch is skipped, and the command's outcome is the piping
            // deletion's alone.
            var result = !string.IsNullOrEmpty(ventDesignModelId) || !string.IsNullOrEmpty(pipeDesignModelId);
            if (!result)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_DesignModelNotSelected);
            }
            // The &= operator always evaluates its right side, so a failed ventilation delete
            // still lets the piping delete run, but the command then ends as Failed.
            if (!string.IsNullOrEmpty(ventDesignModelId))
                result &= DeleteElements(DisciplineId.Ventilation, ventDesignModelId);
            if (!string.IsNullOrEmpty(pipeDesignModelId))
                result &= DeleteElements(DisciplineId.Piping, pipeDesignModelId);

            // The report is shown on every path, including when no design model was set.
            _reportService.ShowReport(ActiveDocument, false);

            return result ? Result.Succeeded : Result.Failed;
        }

        private bool DeleteElements(DisciplineId disciplineId, string designModelId)
        {
            var exportOptions = new ExportToMC3Options { DisciplineId = disciplineId, DesignModelId = designModelId };
            // A null extraction counts as a failure for this discipline, and no message of its own
            // is added here.
            var exportData = GetService<IExtractMEPDataForMC3Service>().ExtractExportData(ActiveDocument, exportOptions, false);
            if (exportData == null)
                return false;

            // The same entities, in the same order, as ExportMEPToMC3Service uploads.
            var entities = new List<IMC3Entity>();
            // Any discipline other than Ventilation takes the piping branch, and that branch also
            // collects the drainage lists.
            if (disciplineId == DisciplineId.Ventilation)
            {
                var vent = exportData.VentElements;
                entities.AddRange(vent.VentNetworks);
                entities.AddRange(vent.Ducts);
                entities.AddRange(vent.DuctFittings);
                entities.AddRange(vent.DuctComponents);
                entities.AddRange(vent.DuctTerminals);
                entities.AddRange(vent.Ahus);
                entities.AddRange(vent.ClimateBeams);
                entities.AddRange(vent.FanCoils);
            }
            else
            {
                var pipe = exportData.PipeElements;
                entities.AddRange(pipe.PipeNetworks);
                entities.AddRange(pipe.Pipes);
                entities.AddRange(pipe.PipeFittings);
                entities.AddRange(pipe.PipeComponents);
                entities.AddRange(pipe.PipeTerminals);
                entities.AddRange(pipe.PipeHeatingUnits);
                entities.AddRange(pipe.PipeManifolds);
                entities.AddRange(pipe.PipeShunts);
                entities.AddRange(pipe.DrainageNetworks);
                entities.AddRange(pipe.DrainagePipes);
                entities.AddRange(pipe.DrainageFittings);
                entities.AddRange(pipe.DrainageComponents);
                entities.AddRange(pipe.DrainageTerminals);
            }

            // A fresh result for each discipline, so only the messages of the discipline that
            // failed are appended to the report.
            var operationResult = new OperationResult();
            // The design model, the collected entities, the extracted revision description and the
            // user's email from the connector instance go to the service, and deletedElements
            // receives the count it reports back.
            if (!GetService<IMC3ApiService>().DeleteMEPElements(designModelId, entities, exportData.RevisionDescription,
                    true, RevitConnector.Instance.UserInformation.Email, out int deletedElements, operationResult))
            {
                _reportService.Append(operationResult);
                return false;
            }

            // Each discipline adds its own line; with both models set, the report can show two
            // lines, such as one for ventilation and one for piping.
            _reportService.AddMessage(ResultType.Success, $"Deleted elements: {deletedElements}");
            return true;
        }
    }
}
