/*
 * Imports cable trays into the active document through the risers import service, then shows a
 * report of the outcome. The report is started first, shown whether or not the import succeeds,
 * and the service's boolean is turned into the Revit result.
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
    public class ImportCableTraysCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var reportService = GetService<IReportService>();
            reportService.StartReporting();

            var result = GetService<IImportRisersService>()
                .ImportCableTrays(ActiveDocument);
            if (result)
            {
                // The success message is added only when the import returns true; a failed import
                // still shows the report.
                reportService.AddMessage(ResultType.Success, Localizations.Message_CableTrayImportComplete);
            }
            reportService.ShowReport(ActiveDocument, false);

            return result ? Result.Succeeded : Result.Failed;
        }
    }
}
