/*
 * Runs the piping-unit import on the active document through the service-object import service,
 * wrapped in a report that is started first and shown last. The returned boolean picks both the
 * completion message and the command result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class ImportPipingUnitsCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var reportService = GetService<IReportService>();
            reportService.StartReporting();

            var result = GetService<IImportServiceObjectService>()
                .ImportPipingUnits(ActiveDocument);
            if (result)
            {
                // Added only on success; on failure the report is shown without this message.
                reportService.AddMessage(ResultType.Success, Localizations.Message_PipingUnitsImportComplete);
            }
            reportService.ShowReport(ActiveDocument, false);

            return result ? Result.Succeeded : Result.Failed;
        }
    }
}
