using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Models.Other
{
    /// <summary>
    /// Model for accessing and currying information about projects in Revit
    /// </summary>
    public class RevitProjectInfo
    {
        #region Properties

        /// <summary>
        /// Id of the application
        /// </summary>
        public int ApplicationId { get; set; }

        /// <summary>
        /// ID for the Project
        /// </summary>
        public string ProjectId { get; set; }

        /// <summary>
        /// Name of the Project
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// ID for the team that the Project belongs to
        /// </summary>
        public string TeamId { get; set; }

        /// <summary>
        /// Ids of the linked design models; null when no link has been made. The storage class
        /// keeps them under fields of the same names.
        /// </summary>
        public string VentDesignModelId { get; set; }
        public string PipeDesignModelId { get; set; }
        public string EnergyDesignModelId { get; set; }
        /// <summary>
        /// Is True if ProjectId has been set
        /// </summary>
        public bool IsValid { get { return ProjectId != null; } }

        /// <summary>
        /// Kept as a plain int; the storage class writes it as text and reads back 0 when the text
        /// is missing or does not parse.
        /// </summary>
        public int ProjectCoordinateSystem { get; set; }
        public bool UseTrueNorth { get; set; }

        /// <summary>
        /// Dictionary containing the Duct System Types
        /// </summary>
        public Dictionary<string, string> DuctSystems { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Each map holds string pairs only, so the storage class can keep them as single strings
        /// in the element.
        /// </summary>
        public Dictionary<string, string> CircDuctTypes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> RectDuctTypes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> DuctInsulationTypes { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary containing the Pipe System Types.
        /// </summary>
        public Dictionary<string, string> PipeSystems { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Pipe maps follow the same string-pair rule as the duct maps above.
        /// </summary>
        public Dictionary<string, string> PipeTypes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> PipeInsulationTypes { get; set; } = new Dictionary<string, string>();


        #endregion
    }
}
