/*
 * Represents a planar polygon in UV coordinates, with one outer border and optional holes, and
 * answers three questions about it. A point is inside when no hole contains it and the outer
 * border does, tested by a quadrant-based winding number. The same vertex lists become Revit line
 * loops at a level's elevation. An area-weighted centroid can also be computed and, when it falls
 * outside the shape, moved just inside the nearest border edge.
 */
using Autodesk.Revit.DB;
using ApiGeometry = TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    public class Polygon
    {
        /// <summary>
        /// Fewer than three border points cannot enclose an area, so they are rejected. The
        /// caller's lists are stored as they are, so later changes to them change this polygon.
        /// </summary>
        public Polygon(List<UV> borderPoints, List<List<UV>> holes)
        {
            if (borderPoints == null || borderPoints.Count < 3)
            {
                throw new InvalidOperationException("Invalid points for polygon");
            }

            this.Vertices = borderPoints;
            this.Holes = holes;
        }

        /// <summary>
        /// Copies each API point's X and Y into new UV lists; a null hole list stays null instead
        /// of becoming empty.
        /// </summary>
        public Polygon(List<ApiGeometry.Gm2dPoint> borderPoints, List<List<ApiGeometry.Gm2dPoint>>? holes)
        {
            if (borderPoints == null || borderPoints.Count < 3)
            {
                throw new InvalidOperationException("Invalid points for polygon");
            }

            this.Vertices = new List<UV>(borderPoints.Select(x => new UV(x.X, x.Y)));
            this.Holes = holes != null ? new List<List<UV>>(holes.Select(x => new List<UV>(x.Select(y => new UV(y.X, y.Y))))) : null;
        }

        public List<UV> Vertices { get; private set; }

        public List<List<UV>>? Holes { get; private set; }

        /// <summary>
        /// Holes are tested before the border, so a point inside any hole is outside at once,
        /// whatever the border test would say.
        /// </summary>
        public bool IsPointInside(UV point)
        {
            if (this.Holes != null)
            {
                foreach (List<UV> hole in this.Holes)
                {
                    if (IsPointInside(hole, point))
                    {
                        // Point is inside a hole
                        return false;
                    }
                }
            }

            return IsPointInside(this.Vertices, point);
        }

        /// <summary>
        /// Every loop, border first and then each hole, is flattened at the level's project
        /// elevation and appended to one CurveArray. The modulo index closes each loop back to its
        /// first vertex.
        /// </summary>
        public CurveArray GetAsCurveArrayOnLevel(Level level)
        {
            var curveArray = new CurveArray();
            var outerCurves = GetCurvesFromPoints(this.Vertices);
            outerCurves.ForEach(x => curveArray.Append(x));

            if (this.Holes != null)
            {
                foreach (List<UV> hole in this.Holes)
                {
                    var innerCurves = GetCurvesFromPoints(hole);
                    innerCurves.ForEach(x => curveArray.Append(x));
                }
            }

            return curveArray;

            List<Curve> GetCurvesFromPoints(List<UV> points)
            {
                List<Curve> curves = new List<Curve>();
                for (int i = 0; i < points.Count; i++)
                {
                    XYZ current = new XYZ(points[i].U, points[i].V, level.ProjectElevation);
                    XYZ next = new XYZ(points[(i + 1) % points.Count].U, points[(i + 1) % points.Count].V, level.ProjectElevation);
                    // Revit refuses to create a bound line shorter than the application's
                    // short-curve tolerance, so such edges are left out of the loop.
                    if (current.DistanceTo(next) > level.Document.Application.ShortCurveTolerance)
                    {
                        curves.Add(Autodesk.Revit.DB.Line.CreateBound(current, next));
                    }
                }
                return curves;
            }
        }

        /// <summary>
        /// Counts quarter turns of the edges around the point. Square (0,0),(2,0),(2,2),(0,2)
        /// tested at (1,1) gives quadrants 2,3,0,1,2 and deltas 1, -3→1, 1, 1, for a sum of 4, so
        /// the point is inside. Clockwise order gives -4, which is also accepted.
        /// </summary>
        private bool IsPointInside(List<UV> vertices, UV point)
        {
            int quadrantPrev = GetQuadrant(vertices[0], point);
            int winding_number = 0;

            for (int i = 0, count = vertices.Count; i < count; ++i)
            {
                UV current_vertex = vertices[i];
                UV next_vertex = vertices[(i + 1 < count) ? i + 1 : 0];

                int quadrantCurr = GetQuadrant(next_vertex, point);
                // Consecutive vertices one quadrant apart give ±1; the ±3 jump between quadrants 3
                // and 0 and the diagonal ±2 jump are corrected in AdjustDelta.
                int delta = quadrantCurr - quadrantPrev;

                // Special case: edge must be tested additionally
                AdjustDelta(ref delta, current_vertex, next_vertex, point);
                winding_number += delta;

                quadrantPrev = quadrantCurr;
            }

            return winding_number == 4 || winding_number == -4;
        }

        /// <summary>
        /// Uses the shoelace moments, with hole terms negated, so holes must be wound the same way
        /// as the border to be subtracted. isPointInside reports only whether the raw centroid lies
        /// inside, and stays false when a moved point is returned. The result is null only when the
        /// moved point also fails the inside test.
        /// </summary>
        public UV? GetCentroid(Document document, out bool isPointInside)
        {
            isPointInside = true;
            double signedArea = 0.0;
            double centroidX = 0.0;
            double centroidY = 0.0;

            AddCentroidContribution(this.Vertices, ref centroidX, ref centroidY, ref signedArea);

            if (this.Holes != null)
            {
                foreach (List<UV> hole in this.Holes)
                {
                    AddCentroidContribution(hole, ref centroidX, ref centroidY, ref signedArea, true);
                }
            }

            // For the 2 by 2 square the cross products sum to 8, so the area is 4; the X moment is
            // 24, and 24 / (6 * 4) gives a centroid X of 1.
            signedArea *= 0.5;
            centroidX /= (6 * signedArea);
            centroidY /= (6 * signedArea);

            UV centroid = new UV(centroidX, centroidY);

            // L or C shapes, or large holes, can put the centroid outside the material, for
            // example in a notch.
            if (!IsPointInside(centroid))
            {
                isPointInside = false;
                // Centroid is outside the polygon, find the closest point on the polygon
                double minimumCurveDistance = Double.MaxValue;
                // Only the outer border edges are searched. The centroid is lifted to Z = 0 so it
                // can be projected onto the bound lines made from each edge.
                XYZ projectedOnPolygon = new XYZ(centroid.U, centroid.V, 0);
                XYZ? closestPoint = null;
                for (int i = 0; i < this.Vertices.Count; i++)
                {
                    XYZ startPoint = new XYZ(this.Vertices[i].U, this.Vertices[i].V, 0);
                    XYZ endPoint = new XYZ(this.Vertices[(i + 1) % this.Vertices.Count].U, this.Vertices[(i + 1) % this.Vertices.Count].V, 0);

                    try
                    {
                        if (startPoint.DistanceTo(endPoint) < document.Application.ShortCurveTolerance)
                        {
                            continue;
                        }
                        Curve curve = Autodesk.Revit.DB.Line.CreateBound(startPoint, endPoint);
                        var projectedPointResult = curve.Project(projectedOnPolygon);

                        if (projectedPointResult != null && minimumCurveDistance > projectedPointResult.Distance)
                        {
                            minimumCurveDistance = projectedPointResult.Distance;
                            closestPoint = projectedPointResult.XYZPoint;
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        // Edges that Revit cannot build are skipped. If every edge is skipped,
                        // closestPoint stays null and the outside centroid is returned with
                        // isPointInside false.
                        continue;
                    }
                }

                if (closestPoint != null)
                {
                    // Add a small offset to ensure the point is inside the polygon
                    XYZ direction = closestPoint.Subtract(projectedOnPolygon).Normalize();
                    // The step runs from the centroid toward the nearest edge point and 0.01
                    // beyond it, in the polygon's own units, so the point crosses the border into
                    // the shape.
                    XYZ offset = direction.Multiply(0.01);
                    closestPoint = closestPoint.Add(offset);
                    UV closestPointUV = new UV(closestPoint.X, closestPoint.Y);

                    if (!IsPointInside(closestPointUV))
                    {
                        return null;
                    }

                    return closestPointUV;
                }
            }

            return centroid;
        }

        /// <summary>
        /// Adds each edge's cross product x0*y1 - x1*y0 to the doubled area, and the edge sum times
        /// that product to each moment. Hole terms are negated so they subtract from the border's
        /// totals.
        /// </summary>
        private void AddCentroidContribution(List<UV> vertices, ref double centroidX, ref double centroidY, ref double signedArea, bool isHole = false)
        {
            int vertexCount = vertices.Count;

            for (int i = 0; i < vertexCount; i++)
            {
                double x0 = vertices[i].U;
                double y0 = vertices[i].V;
                double x1 = vertices[(i + 1) % vertexCount].U;
                double y1 = vertices[(i + 1) % vertexCount].V;

                double triangleArea = x0 * y1 - x1 * y0;
                signedArea += isHole ? -triangleArea : triangleArea;
                centroidX += (x0 + x1) * triangleArea * (isHole ? -1 : 1);
                centroidY += (y0 + y1) * triangleArea * (isHole ? -1 : 1);
            }
        }

        /// <summary>
        /// Quadrants run counterclockwise around p: 0 is upper right, 1 upper left, 2 lower left, 3
        /// lower right. A vertex with equal U counts as left and one with equal V counts as lower,
        /// so points on an axis fall on one side.
        /// </summary>
        private int GetQuadrant(UV vertex, UV p)
        {
            // get quadrant for each vertex
            if (vertex.U > p.U)
            {
                if (vertex.V > p.V)
                {
                    return 0;
                }
                else
                {
                    return 3;
                }
            }
            else
            {
                if (vertex.V > p.V)
                {
                    return 1;
                }
                else
                {
                    return 2;
                }
            }
        }

        /// <summary>
        /// Returns the U where the line through p and q crosses the horizontal V = y. It is only
        /// called for diagonal quadrant pairs, which always lie on opposite sides of y, so the
        /// divisor is never zero.
        /// </summary>
        private double X_intercept(UV p, UV q, double y)
        {
            return q.U - (q.V - y) * ((p.U - q.U) / (p.V - q.V));
        }

        /// <summary>
        /// Method to adjust value of 'delta',
        /// in part, depending on equation of line though (vertex, next_vertex) and (p)
        /// </summary>
        /// <param name="delta">quantity to be adjusted</param>
        /// <param name="vertex">vertex</param>
        /// <param name="next_vertex">next_vertex</param>
        /// <param name="p">point to check if it is inside the polygon</param>
        private void AdjustDelta(ref int delta, UV vertex, UV next_vertex, UV p)
        {
            // A ±3 jump is really one quarter turn across the 3/0 boundary, so it is flipped to
            // ∓1.
            switch (delta)
            {
                /*
                 * if delta = 3, inverse delta; i.e. delta = -1
                 * if delta = -3, inverse delta; i.e. delta = 1
                 */
                case 3:
                    delta = -1;
                    break;

                case -3:
                    delta = 1;
                    break;

                // A diagonal jump could pass either side of the point. When the edge crosses the
                // point's row to its right, the sign is flipped. For example, an edge from lower
                // left to upper right that passes right of the point becomes +2, a
                // counterclockwise half turn.
                case -2:
                case 2:
                    if (X_intercept(vertex, next_vertex, p.V) > p.U)
                    {
                        delta = -delta;
                    }
                    break;
            }
        }
    }
}
