using System;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Services.Geometry;

public class WallDirectionService : IWallDirectionService
{
    public (double angle, XYZ direction) GetWallAngleAndDirection(Wall wall)
    {
        if (wall.Location is not LocationCurve locationCurve)
        {
            throw new InvalidOperationException("Could not get wall direction");
        }
        // The derivative's BasisX at normalized parameter 0 is the tangent at the curve start, so curved
        // walls report their starting direction only.
        var curveTransform = locationCurve.Curve.ComputeDerivatives(0, true);
        var direction = curveTransform.BasisX.Normalize();

        var angle = direction.AngleOnPlaneTo(XYZ.BasisX, XYZ.BasisZ);

        // Since Angle on plane always returns a value between 0 and Math.PI we need to check if the wall is in the 
        // "reverse" direction and multiply if accordingly. 
        if (direction.Y < 0 || angle > Math.PI)
        {
            angle = 2 * Math.PI - angle;
        }

        return (angle, direction);
    }
}
