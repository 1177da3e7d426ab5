// Stand-in for Revit's API (Autodesk.Revit.DB geometry): points, vectors, transforms and simple curves are computed for real.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
        public double AngleTo(XYZ o)
        {
            var d = GetLength() * o.GetLength();
            return d < 1e-12 ? 0 : Math.Acos(Math.Clamp(DotProduct(o) / d, -1, 1));
        }
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            var n = normal.Normalize();
            var a = Subtract(n.Multiply(DotProduct(n)));
            var b = right.Subtract(n.Multiply(right.DotProduct(n)));
            var angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);
        public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
    }

    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero => new UV(0, 0);
        public bool IsAlmostEqualTo(UV o, double tolerance) => Math.Sqrt((U - o.U) * (U - o.U) + (V - o.V) * (V - o.V)) <= tolerance;
        public override string ToString() => $"({U:0.000000000}, {V:0.000000000})";
    }

    public class Transform
    {
        public Transform(Transform source) { Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ; }
        private Transform() { }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var k = axis.Normalize();
            XYZ Rot(XYZ v) => v.Multiply(Math.Cos(angle)).Add(k.CrossProduct(v).Multiply(Math.Sin(angle))).Add(k.Multiply(k.DotProduct(v) * (1 - Math.Cos(angle))));
            return new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ), Origin = origin.Subtract(Rot(origin)) };
        }
        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));
        public Transform Multiply(Transform right) => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
        internal double Determinant => BasisX.TripleProduct(BasisY, BasisZ);
        internal double Scale => BasisX.GetLength();
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public Transform Inverse
        {
            get
            {
                var d = Determinant;
                if (Math.Abs(d) < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Transform is not invertible.");
                var r0 = BasisY.CrossProduct(BasisZ).Divide(d);
                var r1 = BasisZ.CrossProduct(BasisX).Divide(d);
                var r2 = BasisX.CrossProduct(BasisY).Divide(d);
                var inv = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z) };
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }



    public abstract class GeometryObject { }

    public enum SetComparisonResult { Disjoint = 2, Overlap = 4, Subset = 8, Superset = 16, Equal = 64 }
    public enum CurveIntersectResultOption { Simple, Detailed }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public class CurveOverlapPoint
    {
        public CurveOverlapPoint(XYZ point, double firstParameter, double secondParameter) { Point = point; FirstParameter = firstParameter; SecondParameter = secondParameter; }
        public XYZ Point { get; }
        public double FirstParameter { get; }
        public double SecondParameter { get; }
    }

    public class CurveIntersectResult
    {
        private readonly IList<CurveOverlapPoint> _overlaps;
        public CurveIntersectResult(SetComparisonResult result, IList<CurveOverlapPoint> overlaps) { Result = result; _overlaps = overlaps; }
        public SetComparisonResult Result { get; }
        public IList<CurveOverlapPoint> GetOverlaps() => _overlaps ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Overlaps are available with CurveIntersectResultOption.Detailed only.");
    }

    public abstract class Curve : GeometryObject
    {
        internal double P0, P1;
        protected Curve(double p0, double p1, bool bound) { P0 = p0; P1 = p1; IsBound = bound; }
        public bool IsBound { get; protected set; }
        internal abstract XYZ At(double rawParameter);
        internal abstract XYZ DerivativeAt(double rawParameter);
        internal abstract double RawProject(XYZ p);
        /// <summary>
        /// Any index other than 0 gives the end at P1 here, whereas Revit throws an
        /// ArgumentOutOfRangeException for an index that is neither 0 nor 1.
        /// </summary>
        public XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Curve is unbound.");
            return At(index == 0 ? P0 : P1);
        }
        public abstract double Length { get; }
        internal double ComputeRawParameter(double normalizedParameter) => P0 + normalizedParameter * (P1 - P0);
        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? ComputeRawParameter(parameter) : parameter);
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = normalized ? ComputeRawParameter(parameter) : parameter;
            var d1 = DerivativeAt(t);
            var t2 = this is Arc a ? a.Center.Subtract(At(t)) : XYZ.Zero;
            var t3 = d1.CrossProduct(t2);
            var tr = Transform.Identity;
            tr.Origin = At(t); tr.BasisX = d1; tr.BasisY = t2; tr.BasisZ = t3;
            return tr;
        }
        internal bool IsInside(double parameter) => !IsBound || (parameter >= P0 - 1e-9 && parameter <= P1 + 1e-9);
        public IntersectionResult Project(XYZ point)
        {
            var t = RawProject(point);
            if (IsBound)
            {
                if (t < P0 || t > P1)
                    t = point.DistanceTo(At(P0)) <= point.DistanceTo(At(P1)) ? P0 : P1;
            }
            var p = At(t);
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }
        public abstract IList<XYZ> Tessellate();
        internal abstract Curve CreateTransformed(Transform transform);
        public CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption option)
        {
            var result = CurveMath.Intersect(this, curve, out var overlaps);
            return new CurveIntersectResult(result, option == CurveIntersectResultOption.Detailed ? overlaps : null);
        }
    }

    public class Line : Curve
    {
        private Line(XYZ origin, XYZ direction, double p0, double p1, bool bound) : base(p0, p1, bound) { Origin = origin; Direction = direction; }
        public XYZ Origin { get; }
        public XYZ Direction { get; }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            var d = endpoint2.Subtract(endpoint1);
            if (d.GetLength() < CurveMath.ShortCurveTolerance) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, d.Normalize(), 0, d.GetLength(), true);
        }
        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("Direction is zero.");
            return new Line(origin, direction.Normalize(), double.NegativeInfinity, double.PositiveInfinity, false);
        }
        internal override XYZ At(double t) => Origin.Add(Direction.Multiply(t));
        internal override XYZ DerivativeAt(double t) => Direction.Multiply(IsBound ? Length : 1);
        internal override double RawProject(XYZ p) => p.Subtract(Origin).DotProduct(Direction);
        public override double Length => IsBound ? P1 - P0 : double.PositiveInfinity;
        public override IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        internal override Curve CreateTransformed(Transform t) => IsBound ? CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1))) : CreateUnbound(t.OfPoint(Origin), t.OfVector(Direction));
    }

    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, double p0, double p1, XYZ xAxis, XYZ yAxis, bool bound) : base(p0, p1, bound)
        { Center = center; Radius = radius; XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize(); }
        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 1e-9 || endAngle <= startAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid arc.");
            return new Arc(center, radius, startAngle, endAngle, xAxis, yAxis, true);
        }
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = end0; var b = pointOnArc; var c = end1;
            var ab = b.Subtract(a); var ac = c.Subtract(a);
            var n = ab.CrossProduct(ac);
            if (n.GetLength() < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentException("Points are collinear.");
            var center = a.Add(n.CrossProduct(ab).Multiply(ac.DotProduct(ac)).Add(ac.CrossProduct(n).Multiply(ab.DotProduct(ab))).Divide(2 * n.DotProduct(n)));
            var x = a.Subtract(center).Normalize();
            var y = n.Normalize().CrossProduct(x);
            var arc = new Arc(center, a.DistanceTo(center), 0, 1, x, y, true);
            arc.P1 = arc.AngleOf(c);
            return arc;
        }
        internal double AngleOf(XYZ p)
        {
            var v = p.Subtract(Center);
            var ang = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            while (ang < P0 - 1e-9) ang += 2 * Math.PI;
            return ang;
        }
        internal override XYZ At(double t) => Center.Add(XDirection.Multiply(Radius * Math.Cos(t))).Add(YDirection.Multiply(Radius * Math.Sin(t)));
        internal override XYZ DerivativeAt(double t) => XDirection.Multiply(-Radius * Math.Sin(t)).Add(YDirection.Multiply(Radius * Math.Cos(t)));
        internal override double RawProject(XYZ p)
        {
            var t = AngleOf(p);
            if (IsBound && t > P1)
            {
                var back = t - 2 * Math.PI;
                t = Math.Abs(back - P0) < Math.Abs(t - P1) ? P0 : P1;
            }
            return t;
        }
        public override double Length => Radius * (IsBound ? P1 - P0 : 2 * Math.PI);
        public override IList<XYZ> Tessellate()
        {
            var end = IsBound ? P1 : P0 + 2 * Math.PI;
            var n = Math.Max(2, (int)Math.Ceiling((end - P0) / (Math.PI / 36)));
            return Enumerable.Range(0, n + 1).Select(i => At(P0 + (end - P0) * i / n)).ToList();
        }
        internal override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(Center), Radius * t.Scale, P0, P1, t.OfVector(XDirection), t.OfVector(YDirection), IsBound);
    }

    internal static class CurveMath
    {
        const double Tol = 1e-9;
        internal const double ShortCurveTolerance = 1.0 / 384;

        internal static SetComparisonResult Intersect(Curve a, Curve b, out IList<CurveOverlapPoint> overlaps)
        {
            overlaps = new List<CurveOverlapPoint>();
            if (a is Line la && b is Line lb)
                return LineLine(la, lb, overlaps);
            var candidates = new List<XYZ>();
            if (a is Line l1 && b is Arc c1) candidates.AddRange(LineCircle(l1, c1));
            else if (a is Arc c2 && b is Line l2) candidates.AddRange(LineCircle(l2, c2));
            else if (a is Arc ca && b is Arc cb) candidates.AddRange(CircleCircle(ca, cb));
            foreach (var p in candidates)
            {
                var pa = a.RawProject(p); var pb = b.RawProject(p);
                if (a.IsInside(pa) && b.IsInside(pb) && a.At(pa).IsAlmostEqualTo(p, 1e-6) && b.At(pb).IsAlmostEqualTo(p, 1e-6)
                    && !overlaps.Any(o => o.Point.IsAlmostEqualTo(p, 1e-6)))
                    overlaps.Add(new CurveOverlapPoint(p, pa, pb));
            }
            return overlaps.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        static SetComparisonResult LineLine(Line a, Line b, IList<CurveOverlapPoint> overlaps)
        {
            var w = a.Origin.Subtract(b.Origin);
            var cross = a.Direction.CrossProduct(b.Direction);
            if (cross.GetLength() < Tol)
            {
                if (w.Subtract(b.Direction.Multiply(w.DotProduct(b.Direction))).GetLength() > Tol) return SetComparisonResult.Disjoint;
                if (!a.IsBound || !b.IsBound)
                    return !a.IsBound && !b.IsBound ? SetComparisonResult.Equal : !a.IsBound ? SetComparisonResult.Superset : SetComparisonResult.Subset;
                double b0 = a.RawProject(b.GetEndPoint(0)), b1 = a.RawProject(b.GetEndPoint(1));
                double lo = Math.Max(a.P0, Math.Min(b0, b1)), hi = Math.Min(a.P1, Math.Max(b0, b1));
                if (hi < lo - Tol) return SetComparisonResult.Disjoint;
                foreach (var t in hi - lo < Tol ? new[] { lo } : new[] { lo, hi })
                    overlaps.Add(new CurveOverlapPoint(a.At(t), t, b.RawProject(a.At(t))));
                if (hi - lo < Tol) return SetComparisonResult.Overlap;
                bool aInB = Math.Min(b0, b1) <= a.P0 + Tol && Math.Max(b0, b1) >= a.P1 - Tol;
                bool bInA = Math.Min(b0, b1) >= a.P0 - Tol && Math.Max(b0, b1) <= a.P1 + Tol;
                return aInB && bInA ? SetComparisonResult.Equal : aInB ? SetComparisonResult.Subset : bInA ? SetComparisonResult.Superset : SetComparisonResult.Overlap;
            }
            var n2 = cross.DotProduct(cross);
            var ta = b.Origin.Subtract(a.Origin).CrossProduct(b.Direction).DotProduct(cross) / n2;
            var tb = b.Origin.Subtract(a.Origin).CrossProduct(a.Direction).DotProduct(cross) / n2;
            var pa = a.At(ta); var pb = b.At(tb);
            if (pa.DistanceTo(pb) > Tol || !a.IsInside(ta) || !b.IsInside(tb)) return SetComparisonResult.Disjoint;
            overlaps.Add(new CurveOverlapPoint(pa, ta, tb));
            return SetComparisonResult.Overlap;
        }

        internal static double? RayTriangle(XYZ o, XYZ d, (XYZ A, XYZ B, XYZ C) t)
        {
            var e1 = t.B.Subtract(t.A); var e2 = t.C.Subtract(t.A);
            var p = d.CrossProduct(e2); var det = e1.DotProduct(p);
            if (Math.Abs(det) < 1e-12) return null;
            var s = o.Subtract(t.A); var u = s.DotProduct(p) / det;
            if (u < -1e-9 || u > 1 + 1e-9) return null;
            var q = s.CrossProduct(e1); var v = d.DotProduct(q) / det;
            if (v < -1e-9 || u + v > 1 + 1e-9) return null;
            var dist = e2.DotProduct(q) / det;
            return dist >= 0 ? dist : null;
        }
        internal static bool Inside(XYZ p, List<(XYZ, XYZ, XYZ)> triangles)
        {
            var d = new XYZ(0.5773, 0.5774, 0.5775).Normalize();
            return triangles.Select(t => RayTriangle(p, d, t)).Count(h => h.HasValue) % 2 == 1;
        }

        static IEnumerable<XYZ> LineCircle(Line l, Arc c)
        {
            var n = c.Normal;
            var dn = l.Direction.DotProduct(n);
            if (Math.Abs(dn) > Tol)
            {
                var t = c.Center.Subtract(l.Origin).DotProduct(n) / dn;
                yield return l.At(t);
                yield break;
            }
            var o = l.Origin.Subtract(c.Center);
            double bq = 2 * o.DotProduct(l.Direction), cq = o.DotProduct(o) - c.Radius * c.Radius;
            var disc = bq * bq - 4 * cq;
            if (disc < -Tol) yield break;
            var s = Math.Sqrt(Math.Max(0, disc));
            yield return l.At((-bq - s) / 2);
            if (s > Tol) yield return l.At((-bq + s) / 2);
        }

        static IEnumerable<XYZ> CircleCircle(Arc a, Arc b)
        {
            if (a.Normal.CrossProduct(b.Normal).GetLength() > 1e-9) yield break;
            var d = b.Center.Subtract(a.Center);
            var dist = d.GetLength();
            if (dist < Tol || dist > a.Radius + b.Radius + Tol || dist < Math.Abs(a.Radius - b.Radius) - Tol) yield break;
            var x = (dist * dist + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * dist);
            var h = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - x * x));
            var u = d.Normalize();
            var v = a.Normal.CrossProduct(u);
            var m = a.Center.Add(u.Multiply(x));
            yield return m.Add(v.Multiply(h));
            if (h > Tol) yield return m.Subtract(v.Multiply(h));
        }
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new();
        public void Append(Curve curve) => _items.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> _items = new();
        public void Append(CurveArray array) => _items.Add(array);
        public IEnumerator<CurveArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new();
        public CurveLoop() { }
        public CurveLoop(IEnumerable<Curve> curves) => _items.AddRange(curves);
        public void Append(Curve curve) => _items.Add(curve);
        public bool IsCounterclockwise(XYZ normal)
        {
            var pts = _items.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            var sum = XYZ.Zero;
            for (int i = 0; i < pts.Count; i++) sum = sum.Add(pts[i].CrossProduct(pts[(i + 1) % pts.Count]));
            return sum.DotProduct(normal) > 0;
        }
        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Surface { }

    public class Plane : Surface
    {
        private Plane(XYZ normal, XYZ origin, XYZ x) { Normal = normal.Normalize(); Origin = origin; XVec = x.Normalize(); YVec = Normal.CrossProduct(XVec); }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
        internal XYZ XVec { get; }
        internal XYZ YVec { get; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n) : n.CrossProduct(XYZ.BasisX).CrossProduct(n);
            if (n.IsAlmostEqualTo(XYZ.BasisZ)) x = XYZ.BasisX;
            return new Plane(n, origin, x);
        }
        public void Project(XYZ point, out UV uv, out double distance)
        {
            var v = point.Subtract(Origin);
            uv = new UV(v.DotProduct(XVec), v.DotProduct(YVec));
            distance = Math.Abs(v.DotProduct(Normal));
        }
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        public GeometryElement(IEnumerable<GeometryObject> items) => _items = items.ToList();
        public BoundingBoxXYZ BoundingBox { get; set; }
        public BoundingBoxXYZ GetBoundingBox() => BoundingBox ?? Bounds(Points());
        internal static BoundingBoxXYZ Bounds(IEnumerable<XYZ> points)
        {
            var p = points.ToList();
            if (p.Count == 0) return new BoundingBoxXYZ();
            return new BoundingBoxXYZ { Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)) };
        }
        internal IEnumerable<XYZ> Points() => _items.SelectMany(o => o switch
        {
            Curve c => c.Tessellate(),
            Solid s => s.Faces.SelectMany(f => f.Points),
            Mesh m => m.Vertices,
            GeometryInstance gi => gi.GetInstanceGeometry().Points(),
            GeometryElement ge => ge.Points(),
            _ => Enumerable.Empty<XYZ>()
        });
        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(_items.Select(o => GeometryTransform.Apply(o, transform)));
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal static class GeometryTransform
    {
        internal static GeometryObject Apply(GeometryObject o, Transform t) => o switch
        {
            Curve c => c.CreateTransformed(t),
            Solid s => new Solid(s.Faces.Select(f => f.Transformed(t))) { VolumeValue = s.VolumeValue },
            Mesh m => new Mesh(m.Vertices.Select(t.OfPoint).ToList(), m.Indices) { MaterialElementId = m.MaterialElementId },
            GeometryInstance gi => new GeometryInstance(gi.SymbolGeometry, t.Multiply(gi.Transform)),
            GeometryElement ge => ge.GetTransformed(t),
            _ => o
        };
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
        public GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);
    }

    public class Solid : GeometryObject
    {
        public Solid(IEnumerable<Face> faces) => Faces = new FaceArray(faces);
        public FaceArray Faces { get; }
        public double? VolumeValue { get; set; }
        public double Volume => VolumeValue ?? Math.Abs(Faces.Sum(f => f.SignedVolumePart)) ;
        /// <summary>
        /// The options argument is ignored, and the result is always the pieces of the curve that
        /// lie inside the solid. In Revit, SolidCurveIntersectionOptions has a ResultType that can
        /// ask for the outside pieces instead. The pieces here are also straight lines between
        /// tessellation points, so an arc comes back as chords, while Revit returns pieces of the
        /// given curve itself.
        /// </summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            const bool wantInside = true;
            var triangles = Faces.SelectMany(f => f.Triangulate().TrianglesOf()).ToList();
            var pts = curve.Tessellate();
            var segments = new List<Curve>();
            XYZ open = null;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var len = pts[i + 1].DistanceTo(a);
                if (len < 1e-9) continue;
                var dir = pts[i + 1].Subtract(a).Divide(len);
                var cuts = triangles.Select(t => CurveMath.RayTriangle(a, dir, t)).Where(h => h.HasValue && h.Value < len).Select(h => h.Value)
                    .Append(0).Append(len).OrderBy(x => x).ToList();
                for (int k = 0; k + 1 < cuts.Count; k++)
                {
                    if (cuts[k + 1] - cuts[k] < 1e-9) continue;
                    var take = CurveMath.Inside(a.Add(dir.Multiply((cuts[k] + cuts[k + 1]) / 2)), triangles) == wantInside;
                    if (take) open ??= a.Add(dir.Multiply(cuts[k]));
                    else if (open != null) { segments.Add(Line.CreateBound(open, a.Add(dir.Multiply(cuts[k])))); open = null; }
                }
            }
            if (open != null && open.DistanceTo(pts[^1]) > 1e-9) segments.Add(Line.CreateBound(open, pts[^1]));
            return new SolidCurveIntersection(segments);
        }
    }


    public class SolidCurveIntersectionOptions { }

    public class SolidCurveIntersection : IEnumerable<Curve>
    {
        private readonly List<Curve> _segments;
        public SolidCurveIntersection(IEnumerable<Curve> segments) => _segments = segments.ToList();
        public int SegmentCount => _segments.Count;
        public IEnumerator<Curve> GetEnumerator() => _segments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Face : GeometryObject
    {
        public Face(IList<CurveLoop> edgeLoops, XYZ normal) { EdgeLoops = edgeLoops; Normal = normal; }
        public IList<CurveLoop> EdgeLoops { get; }
        public XYZ Normal { get; }
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public IList<Face> Regions { get; set; } = new List<Face>();
        public bool HasRegions => Regions.Count > 0;
        public IList<Face> GetRegions() => Regions;
        public Mesh Triangulation { get; set; }
        internal IEnumerable<XYZ> Points => EdgeLoops.SelectMany(l => l.SelectMany(c => c.Tessellate()));
        internal Face Transformed(Transform t) => new Face(EdgeLoops.Select(l => new CurveLoop(l.Select(c => c.CreateTransformed(t)))).ToList(), t.OfVector(Normal))
            { MaterialElementId = MaterialElementId, Regions = Regions.Select(r => r.Transformed(t)).ToList(), Triangulation = Triangulation == null ? null : (Mesh)GeometryTransform.Apply(Triangulation, t) };
        internal double SignedVolumePart => Triangulate().TrianglesOf().Sum(tr => tr.Item1.DotProduct(tr.Item2.CrossProduct(tr.Item3)) / 6);
        public IList<CurveLoop> GetEdgesAsCurveLoops() => EdgeLoops;
        public double Area
        {
            get
            {
                var n = Normal.Normalize();
                return Math.Abs(EdgeLoops.Select((l, i) =>
                {
                    var pts = l.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
                    var sum = XYZ.Zero;
                    for (int k = 0; k < pts.Count; k++) sum = sum.Add(pts[k].CrossProduct(pts[(k + 1) % pts.Count]));
                    var a = Math.Abs(sum.DotProduct(n)) / 2;
                    return i == 0 ? a : -a;
                }).Sum());
            }
        }
        /// <summary>
        /// Every face in this stub is treated as flat, so the stored normal is returned whatever
        /// the point. Revit evaluates the normal at the given UV point, so on curved faces it
        /// changes from point to point.
        /// </summary>
        public XYZ ComputeNormal(UV point) => Normal.Normalize();
        /// <summary>
        /// This builds a planar frame from the stored normal, with its UV origin at the start point
        /// of the first edge. It does not follow Revit's own parameterization of the face, so U and
        /// V values need not match those Revit would use.
        /// </summary>
        public Transform ComputeDerivatives(UV point)
        {
            var n = Normal.Normalize();
            var plane = Plane.CreateByNormalAndOrigin(n, EdgeLoops.FirstOrDefault()?.FirstOrDefault()?.GetEndPoint(0) ?? XYZ.Zero);
            var t = Transform.Identity;
            t.Origin = plane.Origin.Add(plane.XVec.Multiply(point.U)).Add(plane.YVec.Multiply(point.V));
            t.BasisX = plane.XVec; t.BasisY = plane.YVec; t.BasisZ = n;
            return t;
        }
        /// <summary>
        /// Without a preset Triangulation, this stub fans triangles out from the first vertex of
        /// the first loop only. Inner loops are dropped, and only outlines that can be fanned from
        /// that vertex come out right. Revit triangulates the real face, holes included.
        /// </summary>
        public Mesh Triangulate() => Triangulation ?? FanTriangulation();
        /// <summary>
        /// The levelOfDetail argument is ignored here. Revit uses this value, from 0 to 1, to
        /// choose how finely the face is triangulated.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Triangulate();
        private Mesh FanTriangulation()
        {
            var pts = EdgeLoops.Count == 0 ? new List<XYZ>() : EdgeLoops[0].SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            var idx = new List<int>();
            for (int i = 1; i + 1 < pts.Count; i++) idx.AddRange(new[] { 0, i, i + 1 });
            return new Mesh(pts, idx) { MaterialElementId = MaterialElementId };
        }
    }

    public class PlanarFace : Face
    {
        public PlanarFace(IList<CurveLoop> edgeLoops, XYZ normal) : base(edgeLoops, normal) { }
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items;
        public FaceArray(IEnumerable<Face> faces) => _items = faces.ToList();
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Mesh : GeometryObject
    {
        internal readonly IList<int> Indices;
        public Mesh(IList<XYZ> vertices, IList<int> triangleIndices) { Vertices = vertices; Indices = triangleIndices; }
        public IList<XYZ> Vertices { get; }
        public int NumTriangles => Indices.Count / 3;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, index);
        internal IEnumerable<(XYZ, XYZ, XYZ)> TrianglesOf() => Enumerable.Range(0, NumTriangles).Select(i => (Vertices[Indices[3 * i]], Vertices[Indices[3 * i + 1]], Vertices[Indices[3 * i + 2]]));
    }

    public class MeshTriangle
    {
        private readonly Mesh _mesh; private readonly int _index;
        internal MeshTriangle(Mesh mesh, int index) { _mesh = mesh; _index = index; }
        public int get_Index(int vertex) => _mesh.Indices[3 * _index + vertex];
        public XYZ get_Vertex(int vertex) => _mesh.Vertices[get_Index(vertex)];
    }
}
