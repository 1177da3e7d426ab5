/*
 * Shared riser import for the duct and pipe commands: it starts a report and asks the import
 * service for risers of the discipline a subclass supplies. It adds a success message only when
 * the import returns true, always shows the report, and maps the result to Succeeded or Failed.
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
    public abstract class ImportRisersCommand : BaseCommand
    {
        /// <summary>
        /// A getter-only auto-property, so the base value is the enum default; each concrete
        /// command overrides it to choose which risers are imported.
        /// </summary>
        protected virtual DisciplineId DisciplineId { get; }

        public override Result ExecuteCommand()
        {
            var reportService = GetService<IReportService>();
            reportService.StartReporting();

            var result = GetService<IImportRisersService>()
                .ImportRisers(ActiveDocument, DisciplineId);
            if (result)
            {
                reportService.AddMessage(ResultType.Success, Localizations.Message_RiserImportComplete);
            }
            reportService.ShowReport(ActiveDocument, false);

            return result ? Result.Succeeded : Result.Failed;
        }
    }
}
