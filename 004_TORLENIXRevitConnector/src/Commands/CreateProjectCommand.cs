/*
 * Creates a cloud project in the user's subscription, named after the document's file, and reports
 * the new project or the service's messages at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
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
            // A null id lets the service choose the new project's id.
            var result = GetService<IMC3ApiService>().CreateProject(RevitConnector.Instance.Subscription.EntityId,
                name, string.Empty, null, RevitConnector.Instance.UserInformation.Id, out var projectInfo, operationResult)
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
