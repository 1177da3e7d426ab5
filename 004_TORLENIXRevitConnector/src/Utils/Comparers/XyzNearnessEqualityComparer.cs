using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Utils.Comparers
{
    /// <summary>
    /// Treats points as equal when they lie closer than 0.1 in model units.
    /// </summary>
    public class XyzNearnessEqualityComparer : IEqualityComparer<XYZ>
    {
        private const double Tolerance = 0.1;

        public bool Equals(XYZ p1, XYZ p2)
        {
            if (p1 == null || p2 == null) return false;
            return Math.Abs(p1.DistanceTo(p2)) < Tolerance;
        }

        /// <summary>
        /// Exact-coordinate hash: points that count as near but differ in value usually hash apart,
        /// so hash-based lookups see few matches.
        /// </summary>
        public int GetHashCode(XYZ point)
        {
            return point.X.GetHashCode()
                   ^ point.Y.GetHashCode()
                   ^ point.Z.GetHashCode();
        }
    }

}
