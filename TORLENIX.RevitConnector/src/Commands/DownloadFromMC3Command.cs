/*
 * Saves the entities of the document's ventilation design model, latest revision, as JSON to a
 * file the user picks. Problems are reported at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Resources;
using Newtonsoft.Json;
using System.IO;
using Formatting = Newtonsoft.Json.Formatting;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class DownloadFromMC3Command : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var reportService = GetService<IReportService>();
            reportService.StartReporting();

            // Only the ventilation design model is read, so a document that has only a piping
            // design model stops here with the error.
            var designModelId = GetService<IRevitProject>().GetProjectInfo(ActiveDocument)?.VentDesignModelId;
            if (string.IsNullOrEmpty(designModelId))
            {
                reportService.AddMessage(ResultType.Error, Localizations.Error_DesignModelNotSelected);
                reportService.ShowReport(ActiveDocument, false);
                return Result.Failed;
            }

            // No entity types: every entity of the design model is read.
            var operationResult = new OperationResult();
            if (!GetService<IMC3ApiService>().GetEntitiesFromDesignModel(designModelId, null, null, out var entities, operationResult))
            {
                reportService.Append(operationResult);
                reportService.ShowReport(ActiveDocument, false);
                return Result.Failed;
            }

            using var saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.Filter = "json files (*.json)|*.json";
            saveFileDialog.RestoreDirectory = true;
            // Cancelling the dialog returns Cancelled without showing the report, after the
            // entities have already been fetched.
            if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return Result.Cancelled;

            // Indented output that leaves out null properties, so each entity lists only the
            // values it carries.
            var json = JsonConvert.SerializeObject(entities, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            // WriteAllText creates the file or replaces an existing file at the chosen path.
            File.WriteAllText(saveFileDialog.FileName, json);

            // The success path never calls ShowReport, so the user sees no confirmation once the
            // file is written.
            return Result.Succeeded;
        }
    }
}
