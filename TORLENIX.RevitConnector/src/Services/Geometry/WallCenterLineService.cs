using System.Collections.Generic;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Models.Geometry;
using Autodesk.Revit.DB;
using Line = TORLENIX.RevitConnector.Models.Geometry.Line;

namespace TORLENIX.RevitConnector.Services.Geometry;

/// <summary>
/// Service for calculating wall centerlines
/// </summary>
public class WallCenterLineService : IWallCenterLineService
{
    /// <summary>
    /// Calculates the centerline of a wall based on its location curve
    /// </summary>
    /// <param name="wall">The wall element</param>
    /// <returns>Line representing the wall's centerline</returns>
    public List<Line> GetCenterLines(Wall wall)
    {
        var centerLines = new List<Line>();
        // Walls without a curve location yield an empty list rather than an exception.
        if (wall.Location is not LocationCurve { Curve: var centerLine } )
        {
            return centerLines;
        }
        
        // Endpoints are in the model's internal units, not converted to millimetres.
        var line = new Line
        {
            StartPoint = centerLine.GetEndPoint(0),
            EndPoint = centerLine.GetEndPoint(1)
        };
        centerLines.Add(line);
        
        return centerLines;
    }
}
