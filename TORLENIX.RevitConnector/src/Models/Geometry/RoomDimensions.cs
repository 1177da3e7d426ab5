/*
 * Holds a room's volume, area and height as plain numbers.
 */
namespace TORLENIX.RevitConnector.Models.Geometry
{
    public class RoomDimensions
    {
        public double VolumeM3 { get; set; }
        public double AreaM2 { get; set; }
        public double HeightM { get; set; }
    }
}
