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
        /// Constant hash: nearness is not transitive, so no coordinate-based hash can keep near points together;
        /// every lookup falls through to Equals.
        /// </summary>
        public int GetHashCode(XYZ point)
        {
            return 0;
        }
    }

}
