/*
 * Geometry helpers for converting points between global and local frames, either in millimetres
 * through RevitUnitUtils or in the caller's own units. They also pull solids and the first
 * instance transform out of geometry, find the wall beside a curve by ray casting, derive a beam's
 * local frame from its location curve, pack vertices into a TriangleMesh and test vector
 * directions. The methods are independent static functions; GetElementByRay relies on
 * GetLeftDirection and GetRightDirection, and IsPerpendicular relies on RadToDeg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Models.Revit;

namespace TORLENIX.RevitConnector.Utils
{
    public static class RevitGeometryUtils
    {
        /// <summary>
        /// The local frame is rotated counter-clockwise about Z by the angle and placed at
        /// localOrigin, and its inverse maps global points into it with no unit conversion.
        /// Example: an origin of (10,0,0) and an angle of π/2 turn global (10,1,0) into local
        /// (1,0,0).
        /// </summary>
        public static List<XYZ> TransformGlobalToLocalCoordinatesWithOriginAndAngle(List<XYZ> globalPoints, XYZ localOrigin,
            double localAngleRadians)
        {
            // counter clockwise rotation matrix
            var rotationMatrix = CreateRotationTransformWithAngle(localAngleRadians);
            var translationMatrix = Transform.CreateTranslation(localOrigin);
            // Translation times rotation applies the rotation first and the shift second.
            var transformMatrix = translationMatrix.Multiply(rotationMatrix);
            var inverseTransformMatrix = transformMatrix.Inverse;
            
            var vectors = globalPoints.Select(p => inverseTransformMatrix.OfPoint(p)).ToList();
            return vectors;
        }

        /// <summary>
        /// Input points are in millimetres: each is converted to internal units, mapped by the
        /// inverse transform and converted back, so the result is in millimetres too.
        /// </summary>
        public static List<XYZ> TransformGlobalToLocalCoordinatesWithTransform(List<XYZ> globalPoints,
            Transform transform)
        {
            var inverseTransformMatrix = transform.Inverse;
            var vectors = globalPoints
                .Select(p => inverseTransformMatrix.OfPoint(RevitUnitUtils.ConvertToInternalUnitsPoint(p)))
                .Select(p => RevitUnitUtils.ConvertToPointInMm(p)).ToList();
            return vectors;
        }

        /// <summary>
        /// Forward counterpart of the method above: a millimetre local point is mapped by the
        /// transform, and the optional function then acts on the millimetre result.
        /// </summary>
        public static XYZ GetGlobalPointMm(XYZ localPoint, Transform transform,
            Func<XYZ, XYZ> pointTranslateFunc = null)
        {
            var pointInternal = RevitUnitUtils.ConvertToInternalUnitsPoint(localPoint);
            var globalPointInternal = transform.OfPoint(pointInternal);
            var globalPoint = RevitUnitUtils.ConvertToPointInMm(globalPointInternal);
            if (pointTranslateFunc != null)
            {
                globalPoint = pointTranslateFunc(globalPoint);
            }

            return globalPoint;
        }

        public static Transform CreateRotationTransformWithAngle(double angleRadians)
        {
            return Transform.CreateRotation(XYZ.BasisZ, angleRadians);
        }

        public static List<Solid> GetSolids(GeometryObject geometryObject)
        {
            // Only solids lying directly in the symbol geometry are taken, in the symbol's own
            // coordinates, so nested instances are not expanded.
            if (geometryObject is GeometryInstance instance)
            {
                return instance.SymbolGeometry.OfType<Solid>().ToList();
            }

            if (geometryObject is Solid solid)
            {
                return new List<Solid> { solid };
            }

            // Any other geometry object yields an empty list rather than null.
            return new List<Solid>();
        }

        public static Transform GetHighestTransform(GeometryElement geometryElement)
        {
            // Null when the element holds no GeometryInstance.
            return geometryElement.OfType<GeometryInstance>().FirstOrDefault()?.Transform;
        }

        /// <summary>
        /// Finds a wall just beside the curve's midpoint. The ray starts 0.1 internal units to the
        /// left of the midpoint and 1 unit above it, and is cast to the right. Example: a curve
        /// from (0,0,0) to (10,0,0) gives the origin (5,0.1,1) and the direction (0,-1,0).
        /// </summary>
        public static Element GetElementByRay(Document document, Curve curve)
        {
            View3D view3D = document.Get3DView();

            var direction = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
            var upDirection = XYZ.BasisZ * 1;
            var shiftedDirection = GetLeftDirection(direction) * 0.1;

            var middlePoint = curve.Evaluate(0.5, true) + shiftedDirection;
            var originVector = middlePoint + upDirection;

            var filter = new ElementCategoryFilter(BuiltInCategory.OST_Walls);

            using (var rayCaster = new ReferenceIntersector(
                       filter, FindReferenceTarget.Element, view3D)
                   {
                       FindReferencesInRevitLinks = false
                   })
            {
                var rayDirection = GetRightDirection(direction);
                ReferenceWithContext refWithContext =
                    rayCaster.FindNearest(originVector, rayDirection);
                Element referenceElement = null;
                if (refWithContext != null)
                {
                    var proximity = refWithContext.Proximity;
                    // The window keeps walls hit from the ray origin up to about 0.01 past the
                    // curve's line, and drops a hit at the origin itself.
                    if (proximity > 1e-8 && proximity < 0.11 && refWithContext.GetReference() != null)
                    {
                        referenceElement = document.GetElement(refWithContext.GetReference());
                    }
                }

                return referenceElement;
            }
        }

        /// <summary>
        /// Turns the X and Y components 90 degrees counter-clockwise about Z and keeps Z, so
        /// (1,0,0) becomes (0,1,0).
        /// </summary>
        public static XYZ GetLeftDirection(XYZ direction)
        {
            var x = -direction.Y;
            var y = direction.X;
            var z = direction.Z;
            return new XYZ(x, y, z);
        }

        public static XYZ GetRightDirection(XYZ direction)
        {
            // Negating first gives (y,-x,-z), so (1,0,0) becomes (0,-1,0), and any Z component
            // changes sign.
            return GetLeftDirection(direction.Negate());
        }

        /// <summary>
        /// A line gives a frame at its start point with X along the line; an arc gives a frame at
        /// its center built from the arc's own axes. No LocationCurve, or any other curve type,
        /// returns null.
        /// </summary>
        public static BeamAxisInfo GetBeamAxisTransform(Element element)
        {
            // Default value
            BeamAxisInfo retInfo = null;
            Transform transform = Transform.Identity;
            XYZ xDir = null;
            XYZ normal = null;
            Curve curve = null;
            double? lengthInMm = null;
            XYZ centerPoint = null;

            // Get curve
            bool valid = false;
            var locationCurve = element.Location as LocationCurve;
            valid = (locationCurve != null);
            if (valid)
            {
                curve = locationCurve?.Curve;
                // Determine LCS
                if (curve is Line line)
                {
                    // W3 (xDir) ... Along curve, start to end point
                    var origin = line.GetEndPoint(0);
                    xDir = line.Direction;
                    xDir = xDir.Normalize();

                    // Crossing with Z gives a horizontal Y axis unless the line is steeper than
                    // about 45 degrees, where that cross product nears zero length, so X is used
                    // instead. Example: a vertical line (0,0,1) gets yDir (0,-1,0) and normal
                    // (1,0,0).
                    var yDir = Math.Abs(xDir.Z) < 0.707 ? XYZ.BasisZ.CrossProduct(xDir) : XYZ.BasisX.CrossProduct(xDir);
                    yDir = yDir.Normalize();


                    // right hand rule xDir cross yDir
                    normal = xDir.CrossProduct(yDir);

                    // Setup transform values;
                    transform.BasisX = xDir;
                    transform.BasisY = yDir;
                    transform.BasisZ = normal;
                    transform.Origin = origin;
                    lengthInMm = RevitUnitUtils.ConvertFromInternalUnitsLengthMm(line.Length);
                    centerPoint = line.Evaluate(0.5, true);
                }
                else if (curve is Arc arc)
                {
                    xDir = arc.XDirection;
                    var yDir = arc.YDirection;
                    normal = arc.Normal;
                    var center = arc.Center;

                    xDir = xDir.Normalize();
                    yDir = yDir.Normalize();

                    // Rebuilds Y from the normal and X when the arc's axes are not perpendicular,
                    // so the frame stays orthogonal.
                    if (!xDir.DotProduct(yDir).IsAlmostZero())
                    {
                        yDir = normal.CrossProduct(xDir);
                        yDir = yDir.Normalize();
                    }

                    // Setup transform values;
                    transform.BasisX = xDir;
                    transform.BasisY = yDir;
                    transform.BasisZ = normal;
                    transform.Origin = center;
                    lengthInMm = RevitUnitUtils.ConvertFromInternalUnitsLengthMm(arc.Length);
                    // This midpoint lies on the arc, unlike the origin, which is the arc's center.
                    centerPoint = arc.Evaluate(0.5, true);
                }
                else
                {
                    valid = false;
                }
            }

            // Determine if we can use info
            if (valid)
            {
                retInfo = new BeamAxisInfo
                {
                    Axis = curve,
                    AxisDirection = xDir,
                    AxisNormal = normal,
                    LcsAsTransform = transform,
                    LengthMm = lengthInMm,
                    CenterPoint = centerPoint
                };
            }

            return retInfo;
        }

        public static TriangleMesh CreateTriangleMesh(
            List<XYZ> vertices,
            List<int> triangleIndices,
            Rgb color = null)
        {
            // Every call makes a new random EntityId. Vertices are flattened into x,y,z triples
            // rounded to three decimals, so (1.23456,0,2) becomes 1.235, 0, 2, and the indices
            // pass through unchanged.
            var mesh = new TriangleMesh
            {
                EntityId = GlobalId.Format(Guid.NewGuid()),
                Points = vertices.SelectMany(pt => new List<double> { pt.X, pt.Y, pt.Z })
                    .Select((double coordinate) => Math.Round(coordinate, 3)).ToList(),
                Indexes = triangleIndices,
                Rgb = color
            };
            return mesh;
        }

        public static bool IsParallel(XYZ vec1, XYZ vec2)
        {
            XYZ nVec1 = vec1.Normalize();
            XYZ nVec2 = vec2.Normalize();

            // Opposite vectors also count as parallel, within the tolerance of IsAlmostEqualTo.
            if (nVec1.IsAlmostEqualTo(nVec2) || nVec1.IsAlmostEqualTo(nVec2.Negate()))
            {
                return true;
            }

            return false;
        }

        public static bool IsPerpendicular(XYZ vec1, XYZ vec2)
        {
            XYZ nVec1 = vec1.Normalize();
            XYZ nVec2 = vec2.Normalize();

            var angle = RadToDeg(nVec1.AngleTo(nVec2));
            // The angle is compared in degrees, with a tolerance of 0.001 degree.
            if (Math.Abs(angle - 90) <= 0.001)
            {
                return true;
            }

            return false;
        }

        private static double RadToDeg(double value)
        {
            return 180 / Math.PI * value;
        }

        private static double DegToRad(double value)
        {
            return value * Math.PI / 180;
        }
    }
}
