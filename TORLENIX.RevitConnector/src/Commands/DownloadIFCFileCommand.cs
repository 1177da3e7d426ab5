/*
 * Downloads the stored file of one import of the document's linked project and writes its bytes to
 * a path the user picks. It asks for the import id, then the target path, and downloads only after
 * both were given. It reports through plain dialogs instead of the report service. Each cancel or
 * failure ends the command before any file is written.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Microsoft.VisualBasic;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;

namespace TORLENIX.RevitConnector.Commands;

[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
[Journaling(JournalingMode.UsingCommandData)]
public class DownloadIFCFileCommand : BaseCommand
{
    /// <summary>
    /// Downloads the file of one import of the linked project, by the id that UploadIfcFileCommand
    /// reports, and saves it where the user picks.
    /// </summary>
    public override Result ExecuteCommand()
    {
        var mc3Service = GetService<IMC3ApiService>();
        var revitProject = GetService<IRevitProject>();

        RevitProjectInfo? info = revitProject.GetProjectInfo(ActiveDocument);
        // Without project info or a project id there is no project to download from.
        if (info == null || string.IsNullOrEmpty(info.ProjectId))
        {
            TaskDialog.Show("DownloadIFCFileCommand", "No project linked to this document.");
            return Result.Failed;
        }

        // InputBox also returns an empty string when the user cancels, so both an empty reply and
        // a cancel end as Cancelled.
        string importId = Interaction.InputBox("Import id", "DownloadIFCFileCommand");
        if (string.IsNullOrEmpty(importId))
        {
            return Result.Cancelled;
        }

        using var sfd = new System.Windows.Forms.SaveFileDialog();
        sfd.Title = "Save IFC file";
        sfd.Filter = "IFC files (*.ifc;*.ifczip)|*.ifc;*.ifczip";

        // The path is chosen before the download, so cancelling here sends no request.
        if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return Result.Cancelled;
        }

        var downloadResult = new TORLENIX.QuariLia.Common.Utils.OperationResult();
        if (!mc3Service.DownloadFile(info.ProjectId, importId, out var importData, downloadResult))
        {
            // The result is enumerated as its messages, and each Message goes on its own line of
            // the dialog.
            string errorText = string.Join("\n", downloadResult.Select(m => m.Message));
            TaskDialog.Show("DownloadIFCFileCommand", $"Failed to download file.\n{errorText}");
            return Result.Failed;
        }

        // WriteAllBytes creates the chosen file or overwrites an existing one.
        File.WriteAllBytes(sfd.FileName, importData);
        TaskDialog.Show("DownloadIFCFileCommand", $"File saved: {sfd.FileName}");
        return Result.Succeeded;
    }
}
