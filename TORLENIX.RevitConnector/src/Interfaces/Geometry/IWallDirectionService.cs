/*
 * Contract for getting a wall's angle together with its direction vector.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.Geometry
{
    public interface IWallDirectionService
    {
        (double angle, XYZ direction) GetWallAngleAndDirection( Wall wall );
    }
}
