/*
 * Pairs a storey's data with an optional reference storey and derives the id and elevation offset
 * to use.
 */
using TORLENIX.RevitConnector.Models.TORLENIX;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class BuildingStoreyQueryResult
    {
        public BuildingStoreyData StoreyData { get; set; }
        public ReferenceBuildingStorey? ReferenceBuildingStorey { get; set; }

        public bool ReferenceStoreyFound => this.ReferenceBuildingStorey != null;

        /// <summary>
        /// The reference storey's id wins when one exists; otherwise the storey's own id is used.
        /// </summary>
        public string StoreyId => this.ReferenceBuildingStorey?.BuildingStorey.BuildingStorey.EntityId ?? this.StoreyData.BuildingStorey.EntityId;

        /// <summary>
        /// Zero when no reference storey was found.
        /// </summary>
        public double ReferenceLevelOffset => this.ReferenceBuildingStorey?.RelativeStoreyElevationMm ?? 0;
    }
}
