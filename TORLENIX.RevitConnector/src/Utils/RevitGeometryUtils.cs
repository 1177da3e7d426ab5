/*
 * Static geometry helpers over the Revit API. They move points between a global frame and a local
 * frame given by a transform or by an origin and a Z angle, and gather solids from an element's
 * geometry. They also find a wall by a short ray cast beside a curve, build an axis frame for
 * straight or arc beams, pack points into a TriangleMesh, and test vectors for being parallel or
 * perpendicular. The millimetre-based methods convert to internal units, apply the transform and
 * convert back, while the origin-and-angle method transforms the points as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Models.Revit;

namespace TORLENIX.RevitConnector.Utils
{
    public static class RevitGeometryUtils
    {
        /// <summary>
        /// The local frame is a rotation about Z followed by a translation to localOrigin, and its
        /// inverse takes global points into that frame. With origin (5, 0, 0) and a 90-degree
        /// angle, global (5, 1, 0) becomes local (1, 0, 0).
        /// </summary>
        public static List<XYZ> TransformGlobalToLocalCoordinatesWithOriginAndAngle(List<XYZ> globalPoints, XYZ localOrigin, double localAngleRadians)
        {
            var transform = Transform.CreateTranslation(localOrigin).Multiply(CreateRotationTransformWithAngle(localAngleRadians));
            var matrix = transform.Inverse;
            var localPoints = globalPoints.Select(p => matrix.OfPoint(p)).ToList();

            return localPoints;
        }
        
        /// <summary>
        /// Points are taken as millimetres. Each is converted to internal units, mapped by the
        /// inverse of transform, then converted back, so the result is local and also in
        /// millimetres.
        /// </summary>
        public static List<XYZ> TransformGlobalToLocalCoordinatesWithTransform(List<XYZ> globalPoints, Transform transform)
        {
            var matrix = transform.Inverse;
            var localPoints = globalPoints.Select(p => matrix.OfPoint(RevitUnitUtils.ConvertToInternalUnitsPoint(p))).Select(p => RevitUnitUtils.ConvertToPointInMm(p)).ToList();

            return localPoints;
        }

        /// <summary>
        /// Does the reverse of the method above for one point: local millimetres are mapped through
        /// transform to global and returned in millimetres. Only after that does
        /// pointTranslateFunc, when given, adjust the result.
        /// </summary>
        public static XYZ GetGlobalPointMm(XYZ localPoint, Transform transform, Func<XYZ, XYZ> pointTranslateFunc = null)
        {
            var localInternal = RevitUnitUtils.ConvertToInternalUnitsPoint(localPoint);
            var globalInternal = transform.OfPoint(localInternal);
            XYZ globalPoint = RevitUnitUtils.ConvertToPointInMm(globalInternal);
            if (pointTranslateFunc != null)
            {
                globalPoint = pointTranslateFunc?.Invoke(globalPoint);
            }

            return globalPoint;
        }
        
        public static Transform CreateRotationTransformWithAngle(double angleRadians)
        {
            Transform rotationTransform = Transform.CreateRotation(XYZ.BasisZ, angleRadians);
            return rotationTransform;
        }
        
        /// <summary>
        /// Recurses through GeometryInstance objects via the GeometryElement overload, so nested
        /// solids are collected with instance transforms applied. Curves, meshes and other objects
        /// contribute nothing.
        /// </summary>
        public static List<Solid> GetSolids(GeometryObject geometryObject)
        {
            if (geometryObject is GeometryInstance geometryInstance)
            {
                return GetSolids(geometryInstance.GetInstanceGeometry());
            }

            if (geometryObject is Solid solid)
            {
                return new List<Solid> { solid };
            }

            return new List<Solid>(); // ignore other geometries
        }

        public static List<Solid> GetSolids(GeometryElement geometryElement)
        {
            var solids = new List<Solid>();

            foreach (var geometryObject in geometryElement)
            {
                solids.AddRange(GetSolids(geometryObject));
            }

            return solids;
        }
        
        /// <summary>
        /// An element with no geometry gives an empty list rather than null.
        /// </summary>
        public static List<Solid> GetElementSolids(Element element)
        {
            var geometryElement = element.GetGeometryWithFineDetailLevel();
            if (geometryElement == null)
            {
                return new List<Solid>();
            }

            var solids = GetSolids(geometryElement);

            return solids;
        }

        /// <summary>
        /// 요소(Element)의 솔리드(Solid) 정보와 커브(Curve) 정보를 비교하여 교점이 존재하는지 확인
        /// </summary>
        public static bool HasSolidCurveIntersection(List<Solid> solids, Curve curve)
        {
            // Returns false for an empty list. The first solid whose intersection has at least one
            // segment ends the search.
            var options = new SolidCurveIntersectionOptions();

            foreach (var solid in solids)
            {
                // A solid that throws InvalidOperationException during intersection is skipped,
                // and the remaining solids are still tested.
                try
                {
                    var intersection = solid.IntersectWithCurve(curve, options);
                    if (intersection != null && intersection.SegmentCount > 0)
                    {
                        // 한개라도 교차됨 처리
                        return true;
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Looks only at the top level and returns the first GeometryInstance's transform, or null
        /// when there is none.
        /// </summary>
        public static Transform GetHighestTransform(GeometryElement geometryElement)
        {
            // GeometryInstance 우선 순회
            var firstInstance = geometryElement.OfType<GeometryInstance>().FirstOrDefault();
            return firstInstance?.Transform;
        }
        
        /// <summary>
        /// Casts one ray for walls in the 3D view, with links excluded. The ray starts at the
        /// curve's midpoint moved 0.1 to the left and 1.0 up, then points right, back across the
        /// curve. A hit counts only when its proximity is above 1e-8 and below 0.11, so the wall
        /// must lie no more than about 0.01 past the curve line; otherwise null is returned.
        /// </summary>
        public static Element GetElementByRay(Document document, Curve curve)
        {
            Autodesk.Revit.DB.View3D view3d = document.Get3DView();
            // Runs from the start point to the end point, so for a curved curve this is the chord,
            // not the tangent at the midpoint.
            XYZ lineDir = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
            XYZ zShift = 1.0 * XYZ.BasisZ;
            XYZ leftFromLineDir = 0.1 * GetLeftDirection(lineDir);
            XYZ middlePoint = curve.Evaluate(0.5, true);
            XYZ beforeMiddlePoint = middlePoint + leftFromLineDir;
            XYZ startPoint = beforeMiddlePoint + zShift;
            ElementCategoryFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_Walls);
            using (ReferenceIntersector intersector = new ReferenceIntersector(filter, FindReferenceTarget.Element, view3d)
            {
                FindReferencesInRevitLinks = false
            })
            {
                XYZ rayDir = GetRightDirection(lineDir);
                var result = intersector.FindNearest(startPoint, rayDir);
                Element element = null;
                if (result != null)
                {
                    double proximity = result.Proximity;
                    if (proximity > 1e-8 && proximity < 0.11)
                    {
                        var referenceWithContext = result.GetReference();
                        if (referenceWithContext != null)
                        {
                            element = document.GetElement(referenceWithContext);
                        }
                    }
                }

                return element;
            }
        }

        /// <summary>
        /// Turns the vector 90 degrees counter-clockwise in the XY plane and keeps Z, so (1, 0, 0)
        /// becomes (0, 1, 0).
        /// </summary>
        public static XYZ GetLeftDirection(XYZ direction)
        {
            var x = -direction.Y;
            var y = direction.X;
            var z = direction.Z;
            return new XYZ(x, y, z);
        }
        
        /// <summary>
        /// Negating first turns it the other way, so (1, 0, 0) becomes (0, -1, 0). The Z component
        /// comes back negated.
        /// </summary>
        public static XYZ GetRightDirection(XYZ direction)
        {
            return GetLeftDirection(direction.Negate());
        }

        /// <summary>
        /// Returns null unless the element's location is a line or an arc.
        /// </summary>
        public static BeamAxisInfo GetBeamAxisTransform(Element element)
        {
            BeamAxisInfo info = null;
            Transform axisLcsTransform = Transform.Identity;
            XYZ beamDirection = null; // unit x of axis transform
            XYZ normal = null; // unit z of axis transform
            Curve curve = null;
            double? length = null;
            XYZ center = null;

            LocationCurve locationCurve = element.Location as LocationCurve;
            if (locationCurve != null)
            {
                curve = locationCurve?.Curve;
                
                // straight beam
                if (curve is Autodesk.Revit.DB.Line line)
                {
                    var origin = line.GetEndPoint(0);
                    beamDirection = line.Direction;
                    beamDirection = beamDirection.Normalize();
                    // A direction less than about 45 degrees from horizontal is crossed with Z.
                    // Steeper directions are crossed with X so the product does not shrink toward
                    // zero. Direction (1, 0, 0) gives x = (0, 1, 0) and y = (0, 0, 1); direction
                    // (0, 0, 1) gives x = (0, -1, 0) and y = (1, 0, 0).
                    var x = Math.Abs(beamDirection.Z) < 0.707
                        ? XYZ.BasisZ.CrossProduct(beamDirection)
                        : XYZ.BasisX.CrossProduct(beamDirection);
                    x = x.Normalize();
                    var y = beamDirection.CrossProduct(x);

                    normal = y;
                    axisLcsTransform.BasisX = beamDirection;
                    axisLcsTransform.BasisY = x;
                    axisLcsTransform.BasisZ = y;
                    axisLcsTransform.Origin = origin;
                    length = RevitUnitUtils.ConvertFromInternalUnitsLengthMm(line.Length);
                    center = line.Evaluate(0.5, true);//gets exact middle of curve
                }
                else if (curve is Arc arc)
                {
                    // For an arc, the frame sits at the arc's centre with the arc's own X
                    // direction and normal. AxisDirection is that X direction, not a tangent.
                    XYZ xDir = arc.XDirection;
                    XYZ yDir = arc.YDirection;
                    normal = arc.Normal;
                    XYZ origin = arc.Center;
                    
                    xDir = xDir.Normalize();
                    yDir = yDir.Normalize();

                    // Y is rebuilt from the normal and X when the two are not orthogonal, so the
                    // frame stays right-handed.
                    if (!MathUtil.IsAlmostZero(xDir.DotProduct(yDir)))
                    {
                        yDir = normal.CrossProduct(xDir);
                        yDir = yDir.Normalize();
                    }
                    
                    beamDirection = xDir;
                    axisLcsTransform.BasisX = xDir;
                    axisLcsTransform.BasisY = yDir;//this is perpendicular to arc normal
                    axisLcsTransform.BasisZ = normal;
                    axisLcsTransform.Origin = origin;
                    length = RevitUnitUtils.ConvertFromInternalUnitsLengthMm(arc.Length);//this does convert
                    center = arc.Evaluate(0.5, true);//gets exact middle of curve
                }
                else
                {
                    // Clearing this makes the method return null for other curve types.
                    locationCurve = null;//not line or arc
                }
            }

            if (locationCurve != null)
            {
                info = new BeamAxisInfo()
                {
                    Axis = curve,
                    AxisDirection = beamDirection,
                    AxisNormal = normal,
                    LcsAsTransform = axisLcsTransform,
                    LengthMm = length,
                    CenterPoint = center
                };
            }

            return info;
        }

        /// <summary>
        /// Each vertex becomes three numbers in x, y, z order, rounded to three decimals, so
        /// (1.23456, 0, 2) becomes 1.235, 0, 2. Triangle indices pass through unchanged and refer
        /// to vertex positions in that order. Every call gets a new entity id from a fresh GUID.
        /// </summary>
        public static TriangleMesh CreateTriangleMesh(List<XYZ> vertices, List<int> triangleIndices, Rgb color = null)
        {
            return new TriangleMesh
            {
                EntityId = GlobalId.Format(Guid.NewGuid()),
                Points = vertices
                    .SelectMany(pt => new List<double> { pt.X, pt.Y, pt.Z })
                    .Select(coordinate => Math.Round(coordinate, 3))
                    .ToList(),
                Indexes = triangleIndices,
                Rgb = color,
            };
        }
        
        /// <summary>
        /// Both vectors are normalised, so their lengths do not matter. Same or opposite directions
        /// within IsAlmostEqualTo's default tolerance count as parallel.
        /// </summary>
        public static bool IsParallel(XYZ vec1, XYZ vec2)
        {
            var normalizedVec1 = vec1.Normalize();
            var normalizedVec2 = vec2.Normalize();
            if (normalizedVec1.IsAlmostEqualTo(normalizedVec2) || normalizedVec1.IsAlmostEqualTo(normalizedVec2.Negate()))
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// AngleTo gives 0 to pi, which is converted to degrees. Anything within 0.001 degrees of
        /// 90, such as 89.9995, counts as perpendicular.
        /// </summary>
        public static bool IsPerpendicular(XYZ vec1, XYZ vec2)
        {
            var normalizedVec1 = vec1.Normalize();
            var normalizedVec2 = vec2.Normalize();

            var angle = RadToDeg(normalizedVec1.AngleTo(normalizedVec2));
            
            if (Math.Abs(angle - 90) <= 0.001)
            {
                return true;
            }

            return false;
        }
        
        private static double RadToDeg(double value) => (180.0 / Math.PI) * value;
        private static double DegToRad(double value) => value * (Math.PI / 180.0);
    }
}
