using Autodesk.Revit.DB.Architecture;
using TORLENIX.RevitConnector.Models.Geometry;

namespace TORLENIX.RevitConnector.Interfaces.Rooms
{
    /// <summary>
    /// Works out the area and volume of a room and returns both together in RoomDimensions.
    /// </summary>
    public interface IRoomDimensionsCalculator
    {
        /// <summary>
        /// Calculates the area and volume of the room elements.
        /// </summary>
        /// <param name="room">The <see cref="Room"/>.</param>
        /// <returns>A <see cref="RoomDimensions"/> object containing the area and volume of the room.</returns>
        public RoomDimensions CalculateDimensions( Room room );
    }
}
