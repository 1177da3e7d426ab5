/*
 * Treats two Revit XYZ points as equal when each coordinate differs by less than Tolerance, for
 * use where XYZ keys are compared.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Utils.Comparers
{
    public class XyzEqualityComparer : IEqualityComparer<XYZ>
    {
        private const double Tolerance = 1e-10;

        public bool Equals(XYZ p1, XYZ p2)
        {
            // A null on either side, even both, gives false.
            if (p1 == null || p2 == null) return false;
            return Math.Abs(p1.X - p2.X) < Tolerance &&
                   Math.Abs(p1.Y - p2.Y) < Tolerance &&
                   Math.Abs(p1.Z - p2.Z) < Tolerance;
        }

        public int GetHashCode(XYZ point)
        {
            return point.X.GetHashCode()
                   ^ point.Y.GetHashCode()
                   ^ point.Z.GetHashCode();
        }
    }

}
