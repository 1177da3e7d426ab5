/*
 * Links a building storey with its index and its elevation in millimetres, both relative to
 * another storey.
 */
using TORLENIX.RevitConnector.Models.TORLENIX;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class ReferenceBuildingStorey
    {
        public BuildingStoreyData BuildingStorey { get; set; }
        public int RelativeStoreyIndex { get; set; }
        public double RelativeStoreyElevationMm { get; set; }
    }
}
