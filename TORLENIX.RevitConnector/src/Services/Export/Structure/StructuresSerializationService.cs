/*
 * Writes one export run to a new, uniquely named file in the temp folder and returns its path. A
 * project info record and a model header come first, then storeys, rooms and each structure
 * category in a fixed order, and last the distinct geometry definitions the structure entities
 * refer to. Everything is serialized as one indented JSON array with null properties left out.
 * Storeys, rooms and structures must be fully built before the call, and the method keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.RevitConnector.Interfaces.Export.Structure;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Models.Other;
using Newtonsoft.Json;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

public class StructuresSerializationService : IStructuresSerializationService
{
    public string SerializeToTempJsonFile(List<BuildingStoreyData> storeys, List<SpaceData> rooms, StructureCollectionResult structures)
    {
        var filePath = GetTempJsonFileName();
        var mc3Objects = new List<object>
        {
            new McProjectInfo { EntityType = "mcProjectInfo", ProjectName = "Manuaalisia rakenteita" },
            new McModelHdr { EntityType = "mcModelHdr", ServiceIds = new List<string>(), Name = "Manuaalisia rakenteita" },
        };

        // The order is very importance due to the fact that Building Storeys, Spaces, Services have to be before Structures
        mc3Objects.AddRange(storeys.Select(x => x.BuildingStorey));
        mc3Objects.AddRange(rooms.Select(x => x.McSpace));
        mc3Objects.AddRange(structures.Walls);
        mc3Objects.AddRange(structures.WindowsAndDoors);
        mc3Objects.AddRange(structures.Columns);
        mc3Objects.AddRange(structures.CurtainWalls);
        mc3Objects.AddRange(structures.Stairs);
        mc3Objects.AddRange(structures.Floors);
        mc3Objects.AddRange(structures.Ceilings);
        mc3Objects.AddRange(structures.Beams);

        // Single definitions are deduplicated by EntityId, keeping the first one seen, so two
        // walls sharing definition 7 write it once; entities whose single definition is null drop
        // out through OfType.
        var advancedGeometryDefinitions = mc3Objects
            .OfType<StructureEntity>()
            .Select(structureEntity => structureEntity.AdvancedGeometryDefinition)
            .OfType<AdvancedGeometryDefinition>()
            .GroupBy(x => x.EntityId)
            .Select(x => x.First())
            .ToList();

        // Definitions from the per-entity lists are grouped only among themselves, not against the
        // ones gathered above; null lists and null items are skipped.
        advancedGeometryDefinitions.AddRange(
            mc3Objects
                .OfType<StructureEntity>()
                .SelectMany(s => s.AdvancedGeometryDefinitions ?? new List<AdvancedGeometryDefinition>())
                .Where(g => g != null)
                .GroupBy(x => x.EntityId)
                .Select(x => x.First()));

        // Definitions go after every entity that refers to them, keeping the
        // referenced-before-referencing order of the list.
        mc3Objects.AddRange(advancedGeometryDefinitions);

        var allObjectsInJson = JsonConvert.SerializeObject(mc3Objects, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        
        File.WriteAllText(filePath, allObjectsInJson);
        return filePath;
    }
    
    private string GetTempJsonFileName()
    {
        return Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.mc3bim");
    }
}
