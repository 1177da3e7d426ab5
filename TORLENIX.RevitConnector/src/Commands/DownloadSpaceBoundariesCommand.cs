/*
 * Turns the spaces of the document's ventilation design model, latest revision, into room
 * separation lines: lines left without a room are deleted first, then the boundary of each cloud
 * space is created, all in one transaction that is committed only when every step succeeded.
 * The report is shown at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Import;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Resources;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class DownloadSpaceBoundariesCommand : BaseCommand
    {
        public override Result ExecuteCommand()
        {
            var reportService = GetService<IReportService>();
            reportService.StartReporting();

            var result = false;
            var designModelId = GetService<IRevitProject>().GetProjectInfo(ActiveDocument)?.VentDesignModelId;
            var operationResult = new OperationResult();
            if (string.IsNullOrEmpty(designModelId))
            {
                reportService.AddMessage(ResultType.Error, Localizations.Error_DesignModelNotSelected);
            }
            else if (!GetService<IMC3ApiService>().GetSpaces(designModelId, null, out var spaces, operationResult) || spaces.Count == 0)
            {
                reportService.AddMessage(ResultType.Error, Localizations.Error_NoSpaces);
                reportService.Append(operationResult);
            }
            // The spaces name the design model's storeys, which are matched to the levels by elevation first.
            else if (!GetService<IMC3ApiService>().GetStoreysFromDesignModel(designModelId, out var storeys, null, operationResult)
                || !GetService<ILevelService>().ValidateDesignModelStories(ActiveDocument, storeys.Select(x => new BuildingStoreyData(x)).ToList()))
            {
                reportService.Append(operationResult);
            }
            else
            {
                var spaceService = GetService<IRevitSpaceService>();
                // Disposing the transaction without a commit undoes every line of this run.
                using var transaction = new Transaction(ActiveDocument, "Download space boundaries");
                transaction.Start();
                result = spaceService.DeleteObsoleteRoomBoundaries(ActiveDocument);
                foreach (var space in spaces)
                {
                    result &= spaceService.CreateRoomBoundary(ActiveDocument, ElementId.InvalidElementId, new SpaceRoomInformation(space));
                }
                if (result)
                {
                    transaction.Commit();
                }
            }
            reportService.ShowReport(ActiveDocument, false);

            return result ? Result.Succeeded : Result.Failed;
        }
    }
}
