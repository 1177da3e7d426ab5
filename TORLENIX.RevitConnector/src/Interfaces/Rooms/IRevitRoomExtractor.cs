using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using TORLENIX.RevitConnector.Models.TORLENIX;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Rooms
{
    /// <summary>
    /// Builds SpaceData from a Revit room; ExtractRoom also needs the room tags so that it can tell
    /// whether the room is tagged.
    /// </summary>
    public interface IRevitRoomExtractor
    {
        /// <summary>
        /// Extracts information from a <see cref="Room"/> and a <see cref="Space"/> to the form of a <see cref="SpaceData"/> object.
        /// </summary>
        /// <param name="room">The <see cref="Room"/> to extract as a <see cref="SpaceData"/>.</param>
        /// <param name="roomTags">The list of all room tags to check for tagged rooms.</param>
        /// <returns>Real stored room and space informations as a <see cref="SpaceData"/> object</returns>
        public SpaceData ExtractRoom( Room room, List<RoomTag> roomTags );
        /// <summary>
        /// Extracts information from a <see cref="Room"/> and a <see cref="Space"/> to the form of a <see cref="SpaceData"/> object.
        /// </summary>
        /// <param name="room">The <see cref="Room"/> to extract as a <see cref="SpaceData"/>.</param>
        /// <returns>Real stored room and space informations as a <see cref="SpaceData"/> object</returns>
        public SpaceData CheckRoom( Room room );
    }
}
