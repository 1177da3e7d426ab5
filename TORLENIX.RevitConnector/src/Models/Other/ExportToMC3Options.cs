/*
 * Export choices: the discipline, an optional target design model, the revision text, and whether
 * room problems should be fixed, which is off by default.
 */
using TORLENIX.RevitConnector.Enums;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class ExportToMC3Options
    {
        public DisciplineId DisciplineId { get; set; }
        public string? DesignModelId { get; set; }
        public string RevisionDescription { get; set; }
        public bool FixRoomProblems { get; set; } = false;
    }
}
