/*
 * Counts from a room fix: rooms created, rooms that could not be created, and duplicate rooms
 * deleted.
 */
namespace TORLENIX.RevitConnector.Models.Other
{
    public class RoomFixerResults
    {
        public int CreatedRoomsCount { get; set; }
        public int CouldNotCreateRoomsCount { get; set; }
        public int DeletedDuplicateRoomsCount { get; set; }
    }
}
