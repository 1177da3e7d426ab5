/*
 * Lets the user choose ventilation and/or piping with a revision description for each, then, under
 * a cancellable progress bar, extracts and uploads each chosen discipline to its design model from
 * the document's project info. Messages collect in the report service and the report is shown at
 * the end; the command succeeds only when every chosen discipline was exported.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.ProgressBar;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.UI.Views;
using TORLENIX.RevitConnector.Utils;
using BrivoLin.Views.Utils;
using System;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class ExportMEPCommand : BaseCommand
    {
        /// <summary>
        /// Set at the start of each run from that run's scope. Export writes into it, so it must be
        /// set before Export is called.
        /// </summary>
        private IReportService? _reportService;

        /// <summary>
        /// Static and created once, so every run of this command passes the same id to
        /// WindowConfiguration.Create.
        /// </summary>
        private static string vmId = Guid.NewGuid().ToString();

        public override Result ExecuteCommand()
        {
            _reportService = GetService<IReportService>();
            _reportService.StartReporting();

            try
            {
                var viewModel = new ExportMEPWindowVM();
                // A window closed without confirmation becomes an OperationCanceledException,
                // which the catch below turns into Cancelled without showing the report.
                if (!WindowManager.Instance.ShowWindow(new ExportMEPWindow(), WindowConfiguration.Create(viewModel, vmId)))
                    throw new OperationCanceledException();

                // Read after the dialog. A null project info gives null design model ids, which
                // Export reports as not selected.
                var projectInfo = GetService<IRevitProject>().GetProjectInfo(ActiveDocument);
                bool exportResult = true;

                using (var progressBar = new IndeterminateProgressBar())
                {
                    // The progress bar is given Revit's main window handle as its owner.
                    progressBar.setOwner(
                        new Win32Handle(RevitUtils.GetRevitMainWindowHandle()));
                    progressBar.start(Localizations.AppName,
                        Localizations.Message_ExportingMEP, true);

                    // Each chosen discipline is exported even when the other one failed.
                    if (viewModel.ExportVentilation)
                        exportResult &= Export(DisciplineId.Ventilation, projectInfo?.VentDesignModelId, viewModel.VentRevisionDescription);
                    if (viewModel.ExportPiping)
                        exportResult &= Export(DisciplineId.Piping, projectInfo?.PipeDesignModelId, viewModel.PipeRevisionDescription);
                }

                // If neither discipline was ticked, both calls are skipped and exportResult stays
                // true, so the completion message still appears.
                if (exportResult)
                {
                    _reportService.AddMessage(ResultType.Success, Localizations.Message_ExportComplete);
                }

                _reportService.ShowReport(ActiveDocument, false);

                return exportResult ? Result.Succeeded : Result.Failed;
            }
            catch (OperationCanceledException)
            {
                // Cancelling returns without calling ShowReport, so any messages already collected
                // are not shown.
                return Result.Cancelled;
            }
        }

        private bool Export(DisciplineId disciplineId, string? designModelId, string revisionDescription)
        {
            // A missing model id adds the error and counts the discipline as failed, and no
            // extraction is attempted.
            if (string.IsNullOrEmpty(designModelId))
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_DesignModelNotSelected);
                return false;
            }

            var exportOptions = new ExportToMC3Options
            {
                DisciplineId = disciplineId,
                DesignModelId = designModelId,
                RevisionDescription = revisionDescription
            };
            var exportData = GetService<IExtractMEPDataForMC3Service>().ExtractExportData(
                ActiveDocument, exportOptions, true);

            // Success needs both a non-null extraction and a non-null return from the upload; that
            // return value is used only for this check.
            return exportData != null
                && GetService<IExportMEPToMC3Service>().ExportToTORLENIX(ActiveDocument, exportData) != null;
        }
    }
}
