/*
 * Plain copy of the project link settings, with the type and system mappings as string-to-string
 * dictionaries that start empty; the storage class keeps these mappings as single text values.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Models.MEP;
using TORLENIX.RevitConnector.Services;
using TORLENIX.RevitConnector.Utils.ExtensibleStorage;
using System;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class RevitProjectInfo
    {
        /// <summary>
        /// Defaults to 0, the same value the storage class returns when the stored text is missing
        /// or not a number.
        /// </summary>
        public int ApplicationId { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string TeamId { get; set; }
        public string VentDesignModelId { get; set; }
        public string PipeDesignModelId { get; set; }
        public string ElectricalDesignModelId { get; set; }
        public string EnergyDesignModelId { get; set; }
        public int ProjectCoordinateSystem { get; set; }
        public bool UseTrueNorth { get; set; }
        public Dictionary<string, string> DuctSystems { get; set; } = new();
        public Dictionary<string, string> CircDuctTypes { get; set; } = new();
        public Dictionary<string, string> RectDuctTypes { get; set; } = new();
        public Dictionary<string, string> DuctInsulationTypes { get; set; } = new();
        public Dictionary<string, string> PipeSystems { get; set; } = new();
        public Dictionary<string, string> PipeTypes { get; set; } = new();
        public Dictionary<string, string> PipeInsulationTypes { get; set; } = new();
        public Dictionary<string, string> CableTrayTypes { get; set; } = new();

        /// <summary>
        /// Only a null ProjectId marks the info as unlinked; ApplicationId and the design model ids
        /// are not checked.
        /// </summary>
        public bool IsValid => ProjectId != null;
    }
}
