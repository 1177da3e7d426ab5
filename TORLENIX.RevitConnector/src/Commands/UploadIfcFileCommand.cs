/*
 * Uploads one IFC file chosen by the user to the project linked to the active document. It then
 * polls the import status for up to a minute and shows the upload and status history in a dialog.
 * The document's project info must hold a project id, or the command fails before any file is
 * chosen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;

namespace TORLENIX.RevitConnector.Commands;

[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
[Journaling(JournalingMode.UsingCommandData)]
public class UploadIfcFileCommand : BaseCommand
{
    public override Result ExecuteCommand()
    {
        var mc3Service = GetService<IMC3ApiService>();
        var revitProject = GetService<IRevitProject>();

        RevitProjectInfo? info = revitProject.GetProjectInfo(ActiveDocument);
        // Without a linked project id there is nothing to upload to, so the command stops before
        // the file dialog opens.
        if (info == null || string.IsNullOrEmpty(info.ProjectId))
        {
            TaskDialog.Show("UploadIfcFileCommand", "No project linked to this document.");
            return Result.Failed;
        }

        using OpenFileDialog ofd = new OpenFileDialog();
        ofd.Title = "Select IFC file";
        ofd.Filter = "IFC files (*.ifc;*.ifczip)|*.ifc;*.ifczip";
        ofd.Multiselect = false;

        if (ofd.ShowDialog() != DialogResult.OK)
        {
            return Result.Cancelled;
        }

        string filePath = ofd.FileName;
        string fileName = Path.GetFileName(filePath);
        // The whole file is read into memory; its byte count, as a decimal string, is sent as the
        // size, so 2048 bytes gives "2048".
        byte[] fileBytes = File.ReadAllBytes(filePath);
        string fileSize = fileBytes.Length.ToString();

        var uploadResult = new TORLENIX.QuariLia.Common.Utils.OperationResult();
        bool uploadResultSuccess = mc3Service.UploadImportFile(
            info.ProjectId,
            "ifc",
            fileSize,
            fileName,
            fileBytes,
            out var importInfo,
            uploadResult);

        if (uploadResultSuccess && importInfo is not null)
        {
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            report.AppendLine($"Upload accepted. Id: {importInfo.EntityId}, File: {importInfo.OriginalFileName}");
            report.AppendLine($"[{DateTime.Now:HH:mm:ss}] Status: {importInfo.Status}");

            DateTime watchUntil = DateTime.UtcNow.AddMinutes(1);
            string lastStatus = importInfo.Status;

            // Polls every 500 ms on the calling thread, so Revit is blocked for up to a minute, at
            // about 120 polls at most.
            while (DateTime.UtcNow < watchUntil)
            {
                Thread.Sleep(500);

                var infoResult = new TORLENIX.QuariLia.Common.Utils.OperationResult();
                // A failed poll or a null status ends the loop and adds the service's messages to
                // the report.
                if (!mc3Service.GetImportInfo(info.ProjectId, importInfo.EntityId, out var updatedInfo, infoResult) || updatedInfo is null)
                {
                    report.AppendLine($"[{DateTime.Now:HH:mm:ss}] GetImportInfo failed: {string.Join(", ", infoResult.Select(m => m.Message))}");
                    break;
                }

                // Only changes of status are logged, each with the local time.
                if (updatedInfo.Status != lastStatus)
                {
                    lastStatus = updatedInfo.Status;
                    report.AppendLine($"[{DateTime.Now:HH:mm:ss}] Status: {lastStatus}");
                }

                if (string.Equals(lastStatus, "ready", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(lastStatus, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            // Any final status other than ready, including failed or a poll error, adds this line.
            if (!string.Equals(lastStatus, "ready", StringComparison.OrdinalIgnoreCase))
            {
                report.AppendLine($"[{DateTime.Now:HH:mm:ss}] Timed out waiting for status 'ready'. Last status: {lastStatus}");
            }

            TaskDialog.Show("UploadIfcFileCommand", report.ToString());
            // Succeeded reflects the accepted upload, whatever the status was when polling ended.
            return Result.Succeeded;
        }

        else
        {
            string errorText = string.Join("\n", uploadResult.Select(m => m.Message));
            TaskDialog.Show("UploadIfcFileCommand", $"Failed to upload file.\n{errorText}");
            return Result.Failed;
        }
    }
}
