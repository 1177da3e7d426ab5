using TORLENIX.RevitConnector.Models.Other;

namespace TORLENIX.RevitConnector.Interfaces.Rooms
{
    /// <summary>
    /// Acts on the results of a room problem check and reports its outcome in RoomFixerResults.
    /// </summary>
    public interface IRoomFixerService
    {
        /// <summary>
        /// Fixes all rooms in the problems list.
        /// </summary>
        /// <param name="roomProblems">The found room problems to fix.</param>
        public RoomFixerResults FixRooms( RoomProblemCheckerResults roomProblems );
    }
}
