/*
 * Pushes prepared export data to the MC3 service in four ordered steps. It creates or gets a
 * container for the project and file name, uploads storeys and spaces, uploads structures, and
 * marks the container ready with entity counts. One OperationResult is shared by all calls. If a
 * step fails, its localized error and the collected operation result go to the report, null is
 * returned and the remaining steps are skipped. On success the structure upload information is
 * returned with the space upload time added.
 */
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Export.Structure;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.QuariLia.Common.Utils;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

public class ExportToMC3Service : IExportToMC3Service
{
    private readonly IMC3ApiService _MC3Service;

    private readonly IReportService _reportService;

    public ExportToMC3Service(
        IMC3ApiService MC3Service,
        IReportService reportService)
    {
        _MC3Service = MC3Service;
        _reportService = reportService;
    }

    public ExportInformation ExportToTORLENIX(ExportToMC3Parameters exportParameters)
    {
        // Create or get container
        var operationResult = new OperationResult();
        // A call that succeeds but yields no container is also treated as a failure.
        if (!_MC3Service.CreateOrGetContainer(exportParameters.RevitProjectInfo.ProjectId,
                exportParameters.RevitFileNameWithoutPath, out var container, operationResult)
            || container == null)
        {
            _reportService.AddMessage(ResultType.Error, Localizations.Error_GetContainer);
            _reportService.Append(operationResult);
            return null;
        }

        // Upload storeys and rooms
        var storeys = exportParameters.Stories
            .Where(x => x.IsBuildingStory)
            .Select(x => x.BuildingStorey)
            .ToList();

        var rooms = exportParameters.Rooms
            .Select(x => x.McSpace)
            .ToList();

        if (!_MC3Service.UploadStoreysAndSpaces(container.EntityId, storeys, rooms, out var containerAfterUpload,
                out var totalTimetakenSeconds, operationResult))
        {
            _reportService.AddMessage(ResultType.Error, Localizations.Error_UploadStoreys);
            _reportService.Append(operationResult);
            return null;
        }

        // Upload structures
        if (!_MC3Service.UploadStructures(container.EntityId, storeys, exportParameters.Structures, out var uploadResult, operationResult))
        {
            _reportService.AddMessage(ResultType.Error, Localizations.Error_UploadStructures);
            _reportService.Append(operationResult);
            return null;
        }

        // Mark container as ready
        var extractionResult = exportParameters.Structures;
        // Doors and windows share one list and are counted by runtime type, so items of any other
        // type in it count as neither.
        var entityTypeSummary = new EntityTypeSummary
        {
            DoorCount = extractionResult.WindowsAndDoors.OfType<McUnconnectedDoor>().Count(),
            WallCount = extractionResult.Walls.Count,
            WindowCount = extractionResult.WindowsAndDoors.OfType<McUnconnectedWindow>().Count(),
            CurtainWallCount = extractionResult.CurtainWalls.Count,
            ColumnCount = extractionResult.Columns.Count,
            SpaceCount = exportParameters.Rooms.Select(x => x.McSpace).Count(),
            StoreyCount = storeys.Count,
        };

        // The container was looked up with the file name without extension, while marking ready
        // sends the full file name and the save time.
        if (!_MC3Service.MarkAsReady(exportParameters.RevitProjectInfo.ProjectId, container.EntityId,
            exportParameters.RevitFileName, exportParameters.RevitFileSaveTime, entityTypeSummary, operationResult))
        {
            _reportService.AddMessage(ResultType.Error, Localizations.Error_UploadStructures);
            _reportService.Append(operationResult);
            return null;
        }

        // Prepare return information
        uploadResult["mcSpace"] = new EntityUploadInformation()
        {
            UploadTimeSeconds = totalTimetakenSeconds
        };

        var exportInformation = new ExportInformation()
        {
            UploadInformation = uploadResult,
        };

        return exportInformation;
    }
}
