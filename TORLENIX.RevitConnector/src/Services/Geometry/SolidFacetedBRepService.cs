/*
 * Builds a faceted boundary representation of a solid: an array of unique vertices in millimetres
 * and, for each face, loops of vertex indexes. Faces with regions are first split recursively into
 * their region faces. If any resulting face is not planar, an empty result is returned, which
 * matches the test in SolidCanBeFaceted. OptimizeBRep works separately on lists the caller owns:
 * it merges points that lie within a tolerance and renumbers face indexes through BRepPtRemoved.
 */
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.Comparers;

namespace TORLENIX.RevitConnector.Services.Geometry
{
    public class SolidFacetedBRepService : ISolidFacetedBRepService
    {
        #region Public methods

        public FacetedBRepResult ExtractAsFacetedBRep(Solid solid, double levelOfDetail)
        {
            List<Face> faces = [.. solid.Faces.Cast<Face>().SelectMany(GetFaces)];
            if (faces.Any(f => f is not PlanarFace))
            {
                return new FacetedBRepResult();
            }

            // Both endpoints of every edge in every loop are gathered and deduplicated. The array
            // order defines each vertex's index.
            XYZ[] points = [.. faces.SelectMany(face => face.GetEdgesAsCurveLoops().SelectMany(curveLoop => curveLoop.SelectMany(curve =>
            {
                (XYZ curveStartPoint, XYZ curveEndPoint) = GetCurveEndPoints(curve, face);
                return new[] { curveStartPoint, curveEndPoint };
            })))
                .Distinct(new XyzEqualityComparer())];

            Dictionary<XYZ, int> verticeIndexes = points.Select((v, i) => new { v, i }).ToDictionary(x => x.v, x => x.i);

            // Produces one entry per face, each holding one int array per edge loop.
            int[][][] facets = [.. faces.Select(face => GetFacets(face, verticeIndexes))];
            FacetedBRepResult result = new FacetedBRepResult { Facets = facets, Vertices = points };

            return result;
        }

        #endregion

        #region Private methods

        private List<Face> GetFaces(Face face)
        {
            if (!face.HasRegions)
            {
                return [face];
            }

            // Recurses because a region face can itself have regions. The returned list holds only
            // faces without regions.
            return [.. face.GetRegions().SelectMany(GetFaces)];
        }

        private (XYZ, XYZ) GetCurveEndPoints(Curve curve, Face face)
        {
            return (GetPointInCurveInGlobalMmUnitsWithoutTransform(curve, face, true), GetPointInCurveInGlobalMmUnitsWithoutTransform(curve, face, false));
        }

        private XYZ GetPointInCurveInGlobalMmUnitsWithoutTransform(Curve curve, Face face, bool isStartPoint)
        {
            Transform transform = face.ComputeDerivatives(isStartPoint ? new UV(0, 0) : new UV(1, 1));
            // Parameter 0 gives the curve's start point and 1 gives its end point. Only this
            // point, converted to millimetres, is returned.
            XYZ point = curve.GetEndPoint(isStartPoint ? 0 : 1);
            XYZ localPoint = transform.OfPoint(point);
            localPoint.ConvertToPointInMm(2);
            XYZ globalPoint = point.ConvertToPointInMm();

            return globalPoint;
        }

        private int[][] GetFacets(Face face, Dictionary<XYZ, int> verticeIndexes)
        {
            XYZ faceNormal = face.ComputeNormal(new UV(0, 0));

            // OrderByDescending on a bool puts loops that are counterclockwise about the face
            // normal ahead of the others. Each loop contributes the start point of each of its
            // curves, so a loop of four curves gives four indexes.
            int[][] faceFacets = [.. face.GetEdgesAsCurveLoops()
                .OrderByDescending(curveLoop => curveLoop.IsCounterclockwise(faceNormal))
                .Select(curveLoop => curveLoop.Select(curve =>
                {
                    (XYZ curveStartPoint, XYZ _) = GetCurveEndPoints(curve, face);

                    // The nearest stored vertex is used instead of an exact key lookup, so a point
                    // that differs slightly from its deduplicated copy still maps to an index.
                    // This sorts the whole dictionary for every curve.
                    int indexOfStartVertice = verticeIndexes.OrderBy(x => x.Key.DistanceTo(curveStartPoint)).First().Value;
                    return indexOfStartVertice;
                }).ToArray())];

            return faceFacets;
        }

        public bool SolidCanBeFaceted(Solid solid)
        {
            List<Face> faces = [.. solid.Faces.Cast<Face>().SelectMany(GetFaces)];
            // Uses the same region expansion as ExtractAsFacetedBRep, so true here means
            // extraction will not return empty because of a curved face.
            return faces.All(x => x is PlanarFace);
        }

        /// <summary>
        /// Compares each point with every later point. When X, Y and Z all differ by at most the
        /// tolerance, the later point is removed and its references are redirected to the earlier
        /// one. Returns true if any merge happened.
        /// </summary>
        public bool OptimizeBRep(ref List<List<List<int>>> faces, ref List<XYZ> pts)
        {
            bool retVal = false;
            double tol = 0.001;

            for (int i = 0; i < pts.Count - 1; i++)
            {
                XYZ p = pts[i];
                int j = i + 1;
                // j is not advanced after a removal, because RemoveAt shifts the next point into
                // slot j.
                while (j < pts.Count)
                {
                    XYZ p2 = pts[j];
                    if (Math.Abs(p.X - p2.X) <= tol && Math.Abs(p.Y - p2.Y) <= tol && Math.Abs(p.Z - p2.Z) <= tol)
                    {
                        BRepPtRemoved(ref faces, i, j);

                        pts.RemoveAt(j);
                        retVal = true;
                    }
                    else
                    {
                        j++;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// References to ipRemoved become ipUse, and higher indexes drop by one to match RemoveAt.
        /// For example, with ipUse 2 and ipRemoved 5, index 5 becomes 2, 7 becomes 6 and 3 stays 3.
        /// ipUse is always lower than ipRemoved, so the shift never changes it.
        /// </summary>
        private void BRepPtRemoved(ref List<List<List<int>>> faces, int ipUse, int ipRemoved)
        {
            foreach (List<List<int>> surface in faces)
            {
                foreach (List<int> loop in surface)
                {
                    for (int i = 0; i < loop.Count; i++)
                    {
                        int val = loop[i];
                        if (val == ipRemoved)
                        {
                            loop[i] = ipUse;
                        }
                        else if (val > ipRemoved)
                        {
                            loop[i] = val - 1;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
