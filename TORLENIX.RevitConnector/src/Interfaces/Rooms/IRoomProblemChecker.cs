using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Models.Other;

namespace TORLENIX.RevitConnector.Interfaces.Rooms
{
    /// <summary>
    /// Finds undefined volumes and overlaps; the results are what the room fixer takes as its
    /// input.
    /// </summary>
    public interface IRoomProblemChecker
    {
        /// <summary>
        /// Checks for undefined volumes and overlappings.
        /// </summary>
        /// <param name="document">The revit <see cref="Document"/></param>
        /// <returns>A <see cref="RoomProblemCheckerResults"/> instance containing the found problems.</returns>
        public RoomProblemCheckerResults CheckForRoomProblems( Document document );
    }
}
