/*
 * Imports service routes into the active document through the route import service, inside a
 * report session. Reporting starts first, a success message is added only when the import returns
 * true, and the report is shown whatever the outcome. The boolean result becomes Succeeded or
 * Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.Views;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class ImportServiceRoutesCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var reportService = GetService<IReportService>();
            reportService.StartReporting();

            var result = GetService<IImportRoutesService>()
                .ImportRoutes(ActiveDocument);
            if (result)
            {
                reportService.AddMessage(ResultType.Success, Localizations.Message_RouteImportComplete);
            }
            reportService.ShowReport(ActiveDocument, false);

            return result ? Result.Succeeded : Result.Failed;
        }
    }
}
