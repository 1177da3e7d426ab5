/*
 * Imports air handling units into the active document through the import service, inside a report
 * session. Reporting starts before the import, a success message is added only when the import
 * returns true, and the report is shown either way. The boolean result maps to Succeeded or
 * Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.QuariLia.Common.Utils;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class ImportAhusCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var reportService = GetService<IReportService>();
            reportService.StartReporting();

            var result = GetService<IImportServiceObjectService>()
                .ImportAhus(ActiveDocument);
            if (result)
            {
                reportService.AddMessage(ResultType.Success, Localizations.Message_AhuImportComplete);
            }
            reportService.ShowReport(ActiveDocument, false);

            return result ? Result.Succeeded : Result.Failed;
        }
    }
}
