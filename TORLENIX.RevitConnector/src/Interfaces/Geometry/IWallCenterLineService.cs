/*
 * Contract for getting a wall's center lines; the alias makes Line mean the connector's own model
 * instead of Revit's Line.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Models.Geometry;
using System.Collections.Generic;
using Line = TORLENIX.RevitConnector.Models.Geometry.Line;

namespace TORLENIX.RevitConnector.Interfaces.Geometry
{
    public interface IWallCenterLineService
    {
        List<Line> GetCenterLines( Wall wall );
    }
}
