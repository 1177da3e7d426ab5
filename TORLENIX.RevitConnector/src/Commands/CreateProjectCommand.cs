/*
 * Creates a cloud project in the user's subscription, named after the document's file, and reports
 * the new project or the service's messages at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Resources;
using System.IO;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class CreateProjectCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var reportService = GetService<IReportService>();
            reportService.StartReporting();

            var name = Path.GetFileNameWithoutExtension(ActiveDocument.PathName);
            var operationResult = new OperationResult();
            var connector = RevitConnector.Instance;
            // A sign-in on a document linked to no project leaves the user and subscription unset: they
            // are fetched as the program does; without them (not signed in) the report says why.
            if ((connector.UserInformation is null || connector.Subscription is null)
                && !(connector.InitApplicationInfo(connector.CurrentApplicationId, out operationResult) && connector.Subscription is not null))
            {
                reportService.AddMessage(ResultType.Error, Localizations.Error_UserInfoMissing);
                reportService.Append(operationResult);
                reportService.ShowReport(ActiveDocument, false);
                return Result.Failed;
            }
            // A null id lets the service choose the new project's id.
            var result = GetService<IMC3ApiService>().CreateProject(connector.Subscription.EntityId,
                name, string.Empty, null, connector.UserInformation.Id, out var projectInfo, operationResult)
                && projectInfo is not null;
            if (result)
            {
                reportService.AddMessage(ResultType.Success, $"Project created: {projectInfo.Name} ({projectInfo.EntityId})");
            }
            else
            {
                reportService.Append(operationResult);
            }
            reportService.ShowReport(ActiveDocument, false);

            return result ? Result.Succeeded : Result.Failed;
        }
    }
}
