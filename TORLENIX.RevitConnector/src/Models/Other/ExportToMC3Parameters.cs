/*
 * Gathers everything one export carries: the discipline, the design model, the revision text, and
 * the source file's names and save time. It also holds the collected storeys, rooms, structures,
 * ventilation and pipe elements, the project link, and statistics for each kind of element. Every
 * collection starts empty rather than null.
 */
using Autodesk.Revit.DB.Architecture;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Models.TORLENIX;
using System;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class ExportToMC3Parameters
    {
        public DisciplineId DisciplineId { get; set; }
        public string DesignModelId { get; set; }
        public string RevisionDescription { get; set; }
        public DateTime RevitFileSaveTime { get; set; }
        public string RevitFileNameWithoutPath { get; set; }
        public string RevitFileName { get; set; }

        // Common structures
        public List<BuildingStoreyData> Stories { get; set; } = new();
        public List<SpaceData> Rooms { get; set; } = new();
        public StructureCollectionResult Structures { get; set; } = new();

        // Discipline specific MEP elements
        public VentCollectionResult VentElements { get; set; } = new();
        public PipeCollectionResult PipeElements { get; set; } = new();
        /// <summary>
        /// Starts as an empty info whose IsValid stays false until ProjectId is set.
        /// </summary>
        public RevitProjectInfo RevitProjectInfo { get; set; } = new();

        // Statistical and debug
        public Dictionary<string, EntityClassCollectInformation> EntityStatistics { get; set; } = new();
    }
}
