/*
 * Writes extracted Revit data to JSON files on disk through two separate flows. The structure flow
 * stores the in-view export setting, extracts building storeys with the active project transform,
 * optional rooms from a separate architectural document and the requested structure types, then
 * has the serialization service write a temporary JSON file whose path is returned. The MEP flow
 * gets transformed storeys, validates them, flattens storeys plus the chosen discipline's element
 * lists into one object list, asks the user for a target file and writes that list as indented
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Export;
using TORLENIX.RevitConnector.Interfaces.Export.Structure;
using TORLENIX.RevitConnector.Interfaces.Extract;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Other;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace TORLENIX.RevitConnector.Services.Export;

public class ExportToLocalFileService : IExportToLocalFileService
{
    private readonly IStructuresSerializationService _structuresSerializationService;

    private readonly IStructureExtractorService _structureExtractorService;

    private readonly IRoomExtractorService _roomExtractorService;

    private readonly ISettingsService _settingsService;

    private readonly IMEPExtractorService _mepExtractorService;

    private readonly ILevelService _levelService;

    public ExportToLocalFileService(
        IStructuresSerializationService structuresSerializationService,
        IStructureExtractorService structureExtractorService,
        IRoomExtractorService roomExtractorService,
        ISettingsService settingsService,
        IMEPExtractorService mepExtractorService,
        ILevelService levelService)
    {
        _structuresSerializationService = structuresSerializationService;
        _structureExtractorService = structureExtractorService;
        _roomExtractorService = roomExtractorService;
        _settingsService = settingsService;
        _mepExtractorService = mepExtractorService;
        _levelService = levelService;
    }

    /// <summary>
    /// Rooms are read from architecturalDocument, while storeys and structures come from
    /// activeDocument, so the two may be different models. When collectRooms is false no room
    /// extraction runs and an empty room collection is serialized. Otherwise only the first tuple
    /// item (the rooms) is kept and the extractor's timing value is dropped. The in-view flag is
    /// written to the settings service before any extraction starts.
    /// </summary>
    public ExportLocalCommandResult ExportStructuresToLocalFile(Document activeDocument, Document architecturalDocument, StructureType includedStructureTypes, bool exportOnlyObjectsInView, bool collectRooms)
    {
        // Set common settings
        _settingsService.SetSetting(ExportSetting.ExportOnlyInView, exportOnlyObjectsInView);

        // Extract storeys
        var extractedBuildingStories = _levelService.ExtractBuildingStories(activeDocument, RevitConnector.Instance.ActiveProjectTransform);

        // Extract space data
        var extractedRoomData = collectRooms
            ? _roomExtractorService.ExtractRooms(architecturalDocument).Item1
            : [];

        // Extract structures
        var extractedStructureData = _structureExtractorService.ExtractStructures(activeDocument, includedStructureTypes);

        // Write structure data to a temp json file
        var tempFilePath = _structuresSerializationService.SerializeToTempJsonFile(extractedBuildingStories, extractedRoomData, extractedStructureData);
        // JsonPath is the temporary file created by the serialization service, not a location
        // chosen by the user.
        return new ExportLocalCommandResult() { JsonPath = tempFilePath };
    }

    /// <summary>
    /// Storey extraction and validation run before the discipline check, so an unsupported
    /// discipline still runs them before the NotImplementedException is thrown.
    /// </summary>
    public ExportLocalCommandResult ExportMEPToLocalFile(Document activeDocument, DisciplineId discipline)
    {
        // Extract storeys
        var extractstoreyData = _levelService.GetTransformedBuildingStories(activeDocument);
        // Runs ahead of any element extraction; element extraction below only starts once this
        // call returns normally.
        _levelService.ValidateDesignModelStories(activeDocument, extractstoreyData);

        // Extract MEP data
        var exportedObjects = new List<object>();
        if (discipline == DisciplineId.Ventilation)
        {
            var ventilationData = _mepExtractorService.ExtractVentilationElements(activeDocument);
            // Storeys go first, followed by networks and then element groups, and the written JSON
            // array keeps exactly this insertion order.
            exportedObjects.AddRange(extractstoreyData.Select(x => x.BuildingStorey));
            exportedObjects.AddRange(ventilationData.VentNetworks);
            exportedObjects.AddRange(ventilationData.Ducts);
            exportedObjects.AddRange(ventilationData.DuctFittings);
            exportedObjects.AddRange(ventilationData.DuctComponents);
            exportedObjects.AddRange(ventilationData.DuctTerminals);
            exportedObjects.AddRange(ventilationData.Ahus);
            exportedObjects.AddRange(ventilationData.ClimateBeams);
            exportedObjects.AddRange(ventilationData.FanCoils);
        }
        else if (discipline == DisciplineId.Piping)
        {
            var pipingData = _mepExtractorService.ExtractPipingElements(activeDocument);
            // Same layout as ventilation: storeys, then pipe networks and elements, then drainage
            // networks and elements, all in one flat list.
            exportedObjects.AddRange(extractstoreyData.Select(x => x.BuildingStorey));
            exportedObjects.AddRange(pipingData.PipeNetworks);
            exportedObjects.AddRange(pipingData.Pipes);
            exportedObjects.AddRange(pipingData.PipeFittings);
            exportedObjects.AddRange(pipingData.PipeComponents);
            exportedObjects.AddRange(pipingData.PipeTerminals);
            exportedObjects.AddRange(pipingData.PipeShunts);
            exportedObjects.AddRange(pipingData.PipeManifolds);
            exportedObjects.AddRange(pipingData.PipeHeatingUnits);
            exportedObjects.AddRange(pipingData.DrainageNetworks);
            exportedObjects.AddRange(pipingData.DrainagePipes);
            exportedObjects.AddRange(pipingData.DrainageFittings);
            exportedObjects.AddRange(pipingData.DrainageComponents);
            exportedObjects.AddRange(pipingData.DrainageTerminals);
        }
        else
        {
            throw new NotImplementedException();
        }

        // An open dialog is used with CheckFileExists off so the user can type the name of a file
        // that does not exist yet. The filter shows only .json files, and RestoreDirectory puts
        // the process working directory back after the dialog closes.
        using var saveFileDialog = new System.Windows.Forms.OpenFileDialog();
        saveFileDialog.Filter = "json files (*.json)|*.json";
        saveFileDialog.RestoreDirectory = true;
        saveFileDialog.CheckFileExists = false;

        // Write MEP json to file
        if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {

            // Because the list is typed as object, Newtonsoft serializes each item by its runtime
            // type, and null properties are left out instead of being written as null.
            var json = JsonConvert.SerializeObject(exportedObjects, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            // Replaces the whole content if the chosen file already exists.
            File.WriteAllText(saveFileDialog.FileName, json);
        }

        // FileName is returned whether or not the dialog was confirmed; when it was not, no file
        // has been written.
        return new ExportLocalCommandResult() { JsonPath = saveFileDialog.FileName };
    }
}
