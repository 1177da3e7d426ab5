/*
 * Extracts structural model data with default export options under a cancellable progress bar,
 * uploads it to the cloud service, and then uploads timing statistics built from the extraction
 * and upload results. Each step runs only when the step before it returned a non-null result. The
 * command succeeds only when the statistics upload reports true. Messages collect in the report
 * service during the run, and the report is shown at the end. A cancellation arrives as
 * OperationCanceledException and ends the command as Cancelled. The helpers ask for cloud options,
 * check and repair rooms, and build the statistics object.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.ApiClient.Model.Statistics;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Export;
using TORLENIX.RevitConnector.Interfaces.Export.Structure;
using TORLENIX.RevitConnector.Interfaces.Rooms;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.ProgressBar;
using TORLENIX.RevitConnector.UI.Views;
using TORLENIX.RevitConnector.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TORLENIX.QuariLia.Common.Utils;

namespace TORLENIX.RevitConnector.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UserChoice)]
    public class ExportStructuralCommand : BaseCommand
    {
        private IReportService? _reportService;

        public override Result ExecuteCommand()
        {
            _reportService = GetService<IReportService>();
            // Reporting starts before any export work, so the report shown at the end covers this
            // run.
            _reportService.StartReporting();

            try
            {
                bool exportResult = false;
                var exportToMC3Options = new ExportToMC3Options();

                // The using block disposes the progress bar before the report is shown.
                using (var progressBar = new IndeterminateProgressBar())
                {
                    progressBar.setOwner(
                        new Win32Handle(RevitUtils.GetRevitMainWindowHandle()));
                    progressBar.start(Localizations.AppName, 
                        Localizations.Message_ExportingArc, true);

                    // Elapsed is read after the cloud upload, so CommandTotalTimeSeconds covers
                    // extraction plus upload but not the statistics upload itself.
                    var stopWatch = Stopwatch.StartNew();
                    var exportData = GetService<IExtractDataForMC3Service>().ExtractExportData(
                        ActiveDocument, exportToMC3Options);
                    if (exportData != null)
                    {
                        var exportInformation = GetService<IExportToMC3Service>().ExportToTORLENIX(exportData);
                        if (exportInformation != null)
                        {
                            // No room fix result is passed here, so the statistics carry a null
                            // ApplicationInformation.
                            var stats = CreateStatisticsJson(
                                null, stopWatch.Elapsed,
                                exportData, exportInformation);
                            exportResult = GetService<IMC3ApiService>().UploadExportStatistics(stats);
                        }
                    }
                }

                // A null extraction or upload result, or a false statistics upload, leaves
                // exportResult false, so no success message is added and the command returns
                // Failed, though the report is still shown.
                if (exportResult)
                {
                    _reportService.AddMessage(ResultType.Success, Localizations.Message_ExportComplete);
                }

                _reportService.ShowReport(ActiveDocument, false);

                return exportResult ? Result.Succeeded : Result.Failed;
            }
            catch (OperationCanceledException)
            {
                // On this path the report is not shown.
                return Result.Cancelled;
            }
        }

        /// <summary>
        /// A false or null dialog result throws OperationCanceledException, which ExecuteCommand
        /// turns into Result.Cancelled.
        /// </summary>
        private TORLENIX.RevitConnector.Models.Other.ExportToMC3Options GetExportOptionsFromUser(Document activeDoc)
        {
            var exportToCloudOptionsWindow = new ExportToCloudOptionsWindow();
            var result = exportToCloudOptionsWindow.ShowDialog();

            if (!result.GetValueOrDefault())
                throw new OperationCanceledException();

            return exportToCloudOptionsWindow.Result;
        }

        private RoomFixerResults? FixRoomProblems(bool fixRoomProblems,
            Document architecturalDoc, IServiceProvider serviceProvider)
        {
            // Returning null when fixing is off gives a null ApplicationInformation once the
            // result is passed to CreateStatisticsJson.
            if (!fixRoomProblems)
                return null;

            // Revit is read-only
            RoomProblemCheckerResults roomCheckResult =
                serviceProvider.GetRequiredService<IRoomProblemChecker>()
                    .CheckForRoomProblems(architecturalDoc);
            // Stays null when the check reports no problems, so the fixer runs only for documents
            // whose rooms failed the check.
            RoomFixerResults roomFixResult = null;
            if (!roomCheckResult.IsOk)
            {
                // Revit is read & write
                roomFixResult = serviceProvider
                    .GetRequiredService<IRoomFixerService>()
                    .FixRooms(roomCheckResult);
            }

            return roomFixResult;
        }

        private void ActivateExportSettings(ExportToMC3Options exportToCloudOptions,
            IServiceProvider serviceProvider)
        {
            var settingsService = serviceProvider
                .GetRequiredService<ISettingsService>();
            settingsService.SetSetting(ExportSetting.ExportOnlyInView,
                false);
        }

        /// <summary>
        /// Builds one PerformanceData entry per entity in the extraction statistics, matched to the
        /// upload data by the same entity identifier.
        /// </summary>
        internal static Statistics CreateStatisticsJson(RoomFixerResults roomFixResults,
            TimeSpan elapsedTime, ExportToMC3Parameters extractData, ExportInformation uploadData)
        {
            var statistics = new Statistics()
            {
                SubscriptionId = RevitConnector.Instance.Subscription.EntityId,
                ProjectId = RevitConnector.Instance.SelectedProjectEntityId,
                ApplicationName = "RVC",
                ApplicationVersion = RevitConnector.ApplicationVersion,
                ApplicationInformation = roomFixResults == null ? null :
                    new StatisticsApplicationInformation()
                    {
                        AutomaticallyCreatedSpacesCount = roomFixResults.CreatedRoomsCount,
                        FailedToCreateSpacesCount = roomFixResults.CouldNotCreateRoomsCount
                    },
                CommandTotalTimeSeconds = elapsedTime.TotalSeconds,
                PerformanceData = extractData.EntityStatistics.Select(x =>
                {
                    var entityIdentifier = x.Key;
                    var entity = x.Value;
                    // An entity with no upload entry, or with a null one, gets an
                    // UploadTimeSeconds of 0 instead of throwing; for example, an entity that was
                    // counted during extraction but never uploaded reports 0.
                    var uploadInformation = uploadData.UploadInformation.TryGetValue(entityIdentifier, out var value);
                    return new StatisticsPerformanceData()
                    {
                        EntityClassIdentifier = entityIdentifier,
                        CountOfElements = entity.ElementCount,
                        ReadAndCheckTimeSeconds = entity.CollectAndCheckTimeSeconds,
                        UploadTimeSeconds = uploadInformation && value != null ? value.UploadTimeSeconds : 0
                    };
                }).ToList()
            };

            return statistics;
        }
    }
}
