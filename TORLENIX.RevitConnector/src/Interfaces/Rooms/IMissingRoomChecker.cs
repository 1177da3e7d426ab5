using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Rooms
{
    /// <summary>
    /// Finds closed plan circuits that hold no room; an empty list means that nothing was found.
    /// </summary>
    public interface IMissingRoomChecker
    {
        /// <summary>
        /// Checks if a room has been missed to be tagged.
        /// </summary>
        /// <param name="document">The Revit <see cref="Document"/> to check</param>
        /// <returns>A <see cref="List{T}"/> of <see cref="PlanCircuit"/> which are regarded as a missing room.</returns>
        List<PlanCircuit> CheckMissingRooms( Document document );
    }
}
