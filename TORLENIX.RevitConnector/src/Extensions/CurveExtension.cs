/*
 * Samples curves into points at evenly spaced normalized parameters and finds where two curves
 * intersect using Revit's Curve.Intersect. The point-list and boolean helpers are thin wrappers:
 * IntersectWith and the short GetIntersectionPoints overload all go through the detailed
 * GetIntersectionPoints, which filters by an accepted set of SetComparisonResult values and wraps
 * each overlap in a CurveIntersectionPoint. "No intersection" is reported as false or null, never
 * as an empty list.
 */
using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Extensions;

/// <summary>
///     Class with method to intersect intersection with a curve
/// </summary>
public class CurveIntersectionPoint
{
    /// <summary>
    /// Parameter1 holds the parameter on the first curve and Parameter2 the parameter on the other
    /// curve, taken from the overlap's FirstParameter and SecondParameter.
    /// </summary>
    public CurveIntersectionPoint(XYZ point, double parameter1, double parameter2)
    {
        if (point == null)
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
    /// Evaluates the curve at normalized parameters i / splitCounter for i from startCounter up to
    /// but not including stopCounter. For example, split 4 with start 1 and stop 4 gives t = 0.25,
    /// 0.5 and 0.75. If stopCounter is above splitCounter, or splitCounter is 0 or less, the list
    /// is empty.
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
            for (var i = startCounter; i < stopCounter; i++)
            {
                var t = i * (1d / splitCounter);

                points.Add(curve.Evaluate(t, normalized: true));
            }
        }

        return points;
    }

    /// <summary>
    /// Adds both end points around the interior samples, so splitCounter 4 yields 5 points. A
    /// splitCounter of 0 or less still yields the two end points.
    /// </summary>
    public static List<XYZ> ToPoints(this Curve curve, int splitCounter)
    {
        var points = new List<XYZ>();

        points.Add(curve.Evaluate(0, normalized: true));

        points.AddRange(curve.ToPoints(splitCounter, 1, splitCounter));

        points.Add(curve.Evaluate(1, normalized: true));

        return points;
    }

    /// <summary>
    ///     Checks if curve intersects with other curve, exluding end points
    /// </summary>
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

        var result = curve.Intersect(other, CurveIntersectResultOption.Simple);
        if (result == null)
        {
            return false;
        }

        return result.Result == SetComparisonResult.Overlap;
    }

    /// <summary>
    ///     Get intersection points between two curves, excluding end points
    /// </summary>
    public static IList<XYZ> IntersectWith(this Curve curve, Curve other)
    {
        // Accepts only the Overlap result. Null from GetIntersectionPoints is passed on as null.
        return curve.IntersectWith(other, new[]
        {
            SetComparisonResult.Overlap
        });
    }

    /// <summary>
    ///     Get intersection points between two curves
    /// </summary>
    public static IList<XYZ> IntersectWith(this Curve curve,
        Curve other,
        ICollection<SetComparisonResult> acceptedResults)
    {
        // Keeps only the points and drops the curve parameters.
        var points = curve.GetIntersectionPoints(other, acceptedResults);
        if (points == null)
        {
            return null;
        }

        var intersectPoints = points.Select(ip => ip.Point).ToList();
        return intersectPoints;
    }

    /// <summary>
    ///     Get intersection points between two curves, excluding end points
    /// </summary>
    public static IList<CurveIntersectionPoint> GetIntersectionPoints(this Curve curve, Curve other)
    {
        return curve.GetIntersectionPoints(other, new[] { SetComparisonResult.Overlap });
    }

    /// <summary>
    ///     Get intersection points between two curves
    /// </summary>
    public static IList<CurveIntersectionPoint> GetIntersectionPoints(
        this Curve curve,
        Curve other,
        ICollection<SetComparisonResult> acceptedResults)
    {
        if (curve == null)
        {
            throw new ArgumentException("curve is null");
        }

        if (other == null)
        {
            throw new ArgumentException("other is null");
        }

        // An empty collection is rejected as well as a null one, because otherwise every result
        // would be refused.
        if (acceptedResults == null ||
            acceptedResults.Count <= 0)
        {
            throw new ArgumentException("acceptedResults is null");
        }

        // The detailed option is used because GetOverlaps needs it to supply points and
        // parameters.
        var result = curve.Intersect(other, CurveIntersectResultOption.Detailed);
        if (result == null)
        {
            return null;
        }

        if (!acceptedResults.Contains(result.Result))
        {
            return null;
        }

        var overLaps = result.GetOverlaps();
        if (overLaps == null ||
            overLaps.Count <= 0)
        {
            return null;
        }

        List<CurveIntersectionPoint> intersectPoints = null;
        foreach (var overlap in overLaps)
        {
            if (overlap == null)
            {
                continue;
            }

            var point = overlap.Point;
            if (point == null)
            {
                continue;
            }

            // The list is created only when the first overlap with a point is found, so if every
            // overlap is skipped the result stays null.
            intersectPoints ??= new List<CurveIntersectionPoint>(overLaps.Count);

            intersectPoints.Add(new CurveIntersectionPoint(point, overlap.FirstParameter, overlap.SecondParameter));
        }

        return intersectPoints;
    }
}
