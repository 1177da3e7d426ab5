/*
 * Samples Revit curves into point lists at evenly spaced normalized parameters and wraps Revit's
 * curve intersection into null-or-list results. The ToPoints overloads share one sampling loop,
 * and the one-count form adds both endpoints around the interior samples. IntersectsWith is a
 * quick yes/no test using the simple intersection option. IntersectWith and GetIntersectionPoints
 * go through one detailed query that filters by accepted result kinds and returns points along
 * with the parameter on each curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Extensions
{
    /// <summary>
    /// Holds one intersection point, with Parameter1 on the calling curve and Parameter2 on the
    /// other curve, as GetIntersectionPoints fills them from Revit's overlap data.
    /// </summary>
    public class CurveIntersectionPoint
    {
        public CurveIntersectionPoint(XYZ point, double parameter1, double parameter2)
        {
            if (point is null)
            {
                throw new ArgumentException("point is null");
            }

            Point = point;
            Parameter1 = parameter1;
            Parameter2 = parameter2;
        }

        public XYZ Point { get; set; }
        public double Parameter1 { get; set; }
        public double Parameter2 { get; set; }
    }

    public static class CurveExtension
    {
        /// <summary>
        /// Evaluates normalized parameters i / splitCounter for i from startCounter up to, but not
        /// including, stopCounter. For example, splitCounter 4, startCounter 1 and stopCounter 4
        /// give parameters 0.25, 0.5 and 0.75. Returns an empty list when stopCounter exceeds
        /// splitCounter or when splitCounter is zero or negative.
        /// </summary>
        public static List<XYZ> ToPoints(this Curve curve, int splitCounter, int startCounter, int stopCounter)
        {
            var points = new List<XYZ>();

            if (stopCounter > splitCounter)
            {
                return points;
            }

            if (splitCounter > 0)
            {
                for (int i = startCounter; i < stopCounter; i++)
                {
                    double parameter = i * (1.0 / splitCounter);
                    points.Add(curve.Evaluate(parameter, true));
                }
            }

            return points;
        }

        /// <summary>
        /// Adds the start (0) and end (1) points around the interior samples, so splitCounter 4
        /// yields five points at 0, 0.25, 0.5, 0.75 and 1, while splitCounter 0 or below yields
        /// only the two endpoints.
        /// </summary>
        public static List<XYZ> ToPoints(this Curve curve, int splitCounter)
        {
            var points = new List<XYZ>();
            points.Add(curve.Evaluate(0, true));
            points.AddRange(ToPoints(curve, splitCounter, 1, splitCounter));
            points.Add(curve.Evaluate(1, true));
            return points;
        }

        public static bool IntersectsWith(this Curve curve, Curve other)
        {
            if (curve == null)
            {
                throw new ArgumentException("curve is null");
            }

            if (other == null)
            {
                throw new ArgumentException("other is null");
            }

            // The simple option only classifies how the curves relate, without computing overlap
            // points, which is all this boolean test needs.
            CurveIntersectResult intersectionResult = curve.Intersect(other, CurveIntersectResultOption.Simple);

            if (intersectionResult is null)
            {
                return false;
            }

            return intersectionResult.Result is SetComparisonResult.Overlap;
        }

        /// <summary>
        /// The default accepts only Overlap, and the method passes on null rather than an empty
        /// list when nothing qualifies.
        /// </summary>
        public static IList<XYZ> IntersectWith(this Curve curve, Curve other)
        {
            return IntersectWith(curve, other, new[] { SetComparisonResult.Overlap });
        }

        public static IList<XYZ> IntersectWith(this Curve curve, Curve other, ICollection<SetComparisonResult> acceptedResults)
        {
            var result = GetIntersectionPoints(curve, other, acceptedResults);
            if(result == null)
            {
                return null;
            }

            return result.Select(ip => ip.Point).ToList();
        }

        public static IList<CurveIntersectionPoint> GetIntersectionPoints(this Curve curve, Curve other)
        {
            return GetIntersectionPoints(curve, other, new[] { SetComparisonResult.Overlap });
        }

        public static IList<CurveIntersectionPoint> GetIntersectionPoints(this Curve curve, Curve other, ICollection<SetComparisonResult> acceptedResults)
        {
            if (curve == null)
            {
                throw new ArgumentException("curve is null");
            }

            if (other == null)
            {
                throw new ArgumentException("other is null");
            }

            if (acceptedResults == null || acceptedResults.Count <= 0)
            {
                throw new ArgumentException("acceptedResults is null");
            }

            // Detailed is required so that GetOverlaps can return the points and per-curve
            // parameters read below.
            CurveIntersectResult intersectionResult = curve.Intersect(other, CurveIntersectResultOption.Detailed);

            if (intersectionResult is null)
            {
                return null;
            }

            // A result kind outside acceptedResults, such as Disjoint when only Overlap is
            // accepted, gives null.
            if (!acceptedResults.Contains(intersectionResult.Result))
            {
                return null;
            }

            var overlaps = intersectionResult.GetOverlaps();

            if (overlaps == null || overlaps.Count <= 0)
            {
                return null;
            }

            // The list is created lazily, so when every overlap entry is null or has no point the
            // method returns null, matching the other no-intersection cases.
            List<CurveIntersectionPoint> result = null;
            foreach (var p in overlaps)
            {
                if (p != null)
                {
                    var intersectionPoint = p.Point;
                    if (intersectionPoint != null)
                    {
                        if (result == null)
                        {
                            result = new List<CurveIntersectionPoint>(overlaps.Count);
                        }

                        result.Add(new CurveIntersectionPoint(intersectionPoint, p.FirstParameter, p.SecondParameter));
                    }
                }
            }

            return result;
        }
    }
}
