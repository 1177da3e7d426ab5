/*
 * Computes a room's area, volume and height in metric units, using finish-face boundary geometry
 * when Revit can calculate it. The height first comes from the span between the room's levels plus
 * the limit offset and minus the base offset. When both area and volume are positive, that height
 * is replaced by volume divided by area.
 */
using Autodesk.Revit.DB.Architecture;
using TORLENIX.RevitConnector.Interfaces.Rooms;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Geometry
{
    public class RoomDimensionsCalculator : IRoomDimensionsCalculator
    {
        public RoomDimensions CalculateDimensions(Room room)
        {
            Level roomLevelAbove = room.UpperLimit;
            // The span is zero when there is no upper limit or when the upper limit is the room's
            // own level. In that case the height is just LimitOffset minus BaseOffset.
            double roomHeight = roomLevelAbove == null || roomLevelAbove.Id.Value == room.LevelId.Value ? 0 : (roomLevelAbove.Elevation - room.Level.Elevation);
            double heightMm = (roomHeight + room.LimitOffset - room.BaseOffset).ConvertFromInternalUnitsLengthMm();

            SpatialElementGeometryCalculator elementGeomCalc = new SpatialElementGeometryCalculator(room.Document, new SpatialElementBoundaryOptions() { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish });

            if (!SpatialElementGeometryCalculator.CanCalculateGeometry(room))
            {
                // When the geometry cannot be calculated, only HeightM is set, converted from
                // millimetres to metres.
                return new RoomDimensions { HeightM = heightMm / 1000 };
            }

            SpatialElementGeometryResults results = elementGeomCalc.CalculateSpatialElementGeometry(room);

            double roomVolume = (results.GetGeometry()?.Volume ?? 0).ConvertFromInternalUnitsVolumeM3();
            double roomArea = room.Area.ConvertFromInternalUnitsVolumeM2();

            // From here on this variable holds metres, not millimetres. For example, 60 m³ over 20
            // m² gives 3. Otherwise the offset-based millimetre height is divided by 1000.
            heightMm = roomArea > 0 && roomVolume > 0 ? roomVolume / roomArea : heightMm / 1000;

            return new RoomDimensions { AreaM2 = roomArea, VolumeM3 = roomVolume, HeightM = heightMm };
        }
    }
}
