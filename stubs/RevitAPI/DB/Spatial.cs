// Stand-in for Revit's API (rooms, spaces, boundaries, plan topology, stairs): boundaries and circuits are what the model was given; areas, heights and point tests are computed from them.
using System.Collections;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public class BoundarySegment
    {
        private readonly Curve _curve;
        public BoundarySegment(Curve curve, ElementId elementId) { _curve = curve; ElementId = elementId ?? ElementId.InvalidElementId; }
        public ElementId ElementId { get; }
        public Curve GetCurve() => _curve;
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    internal static class Polygon2D
    {
        internal static List<XYZ> Points(IList<BoundarySegment> loop) => loop.SelectMany(s => { var p = s.GetCurve().Tessellate(); return p.Take(p.Count - 1); }).ToList();
        internal static double Area(List<XYZ> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++) a += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
            return Math.Abs(a) / 2;
        }
        internal static bool Contains(List<XYZ> p, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].Y > y) != (p[j].Y > y) && x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            return inside;
        }
        internal static double Area(IList<IList<BoundarySegment>> loops) => loops.Count == 0 ? 0 : Math.Max(0, Area(Points(loops[0])) - loops.Skip(1).Sum(l => Area(Points(l))));
        internal static bool Contains(IList<IList<BoundarySegment>> loops, double x, double y) =>
            loops.Count > 0 && Contains(Points(loops[0]), x, y) && !loops.Skip(1).Any(l => Contains(Points(l), x, y));
        internal static UV PointInside(IList<IList<BoundarySegment>> loops)
        {
            if (loops.Count == 0) return null;
            var outer = Points(loops[0]);
            double minY = outer.Min(q => q.Y), maxY = outer.Max(q => q.Y);
            foreach (var f in new[] { 0.5, 0.37, 0.63, 0.21, 0.79 })
            {
                var y = minY + (maxY - minY) * f;
                var xs = loops.SelectMany(l => { var p = Points(l); return Enumerable.Range(0, p.Count).Select(i => (p[i], p[(i + 1) % p.Count])); })
                    .Where(e => (e.Item1.Y > y) != (e.Item2.Y > y))
                    .Select(e => e.Item1.X + (y - e.Item1.Y) * (e.Item2.X - e.Item1.X) / (e.Item2.Y - e.Item1.Y)).OrderBy(x => x).ToList();
                for (int i = 0; i + 1 < xs.Count; i += 2)
                    if (xs[i + 1] - xs[i] > 1e-6) return new UV((xs[i] + xs[i + 1]) / 2, y);
            }
            return null;
        }
    }

    public abstract class SpatialElement : Element
    {
        private string _number = string.Empty;
        private double? _area;
        protected SpatialElement(Document document, Level level, UV point, BuiltInCategory category) : base(document)
        {
            Category = Category.Of(category);
            LevelId = level?.Id ?? ElementId.InvalidElementId;
            if (point != null) Location = new LocationPoint(new XYZ(point.U, point.V, level?.Elevation ?? 0));
            Bind(BuiltInParameter.ROOM_NAME, StorageType.String, () => base.Name, v => base.Name = (string)v);
            Bind(BuiltInParameter.ROOM_NUMBER, StorageType.String, () => Number, v => Number = (string)v);
            Bind(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, null);
            Bind(BuiltInParameter.ROOM_OCCUPANCY_NUMBER, StorageType.Integer, null);
            Bind(BuiltInParameter.ROOM_OCCUPANCY_AREA_PER_OCCUPANT, StorageType.Double, null);
        }
        public override string Name { get => string.IsNullOrEmpty(Number) ? base.Name : base.Name + " " + Number; set => base.Name = value; }
        public string Number { get => _number; set { Change(_number, v => _number = v); _number = value ?? string.Empty; } }
        public Level Level => Document.GetElement(LevelId) as Level;
        public IList<IList<BoundarySegment>> Boundary { get; set; } = new List<IList<BoundarySegment>>();
        /// <summary>
        /// Unlike Revit, where a room's or space's area is read-only, this stub has a setter that
        /// overrides the computed value. With no override, the area is 0 when the element has no
        /// location; otherwise it is computed from the stored boundary loops.
        /// </summary>
        public double Area { get => _area ?? (Location == null ? 0 : Polygon2D.Area(Boundary)); set => _area = value; }
        public Level UpperLimit { get; set; }
        public double BaseOffset { get; set; }
        public double LimitOffset { get; set; } = 8;
        internal double UnboundedHeight => (UpperLimit?.Elevation ?? Level?.Elevation ?? 0) + LimitOffset - ((Level?.Elevation ?? 0) + BaseOffset);
        /// <summary>
        /// The options are ignored: the stored loops come back for every boundary location. Revit
        /// computes the segments according to the location chosen in the options.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            Location == null ? new List<IList<BoundarySegment>>() : Boundary.Select(l => (IList<BoundarySegment>)l.ToList()).ToList();
        internal bool ContainsPoint(XYZ point)
        {
            if (Location == null) return false;
            var z0 = (Level?.Elevation ?? 0) + BaseOffset;
            if (point.Z < z0 - 1e-9 || point.Z > z0 + UnboundedHeight + 1e-9) return false;
            return Polygon2D.Contains(Boundary, point.X, point.Y);
        }
    }

    public class SpatialElementTag : Element
    {
        public SpatialElementTag(Document document, XYZ tagHeadPosition) : base(document) => TagHeadPosition = tagHeadPosition;
        public XYZ TagHeadPosition { get; set; }
    }

    public class SpatialElementGeometryCalculator
    {
        /// <summary>
        /// The document and the options are ignored here, while Revit's calculator uses the
        /// options' boundary location.
        /// </summary>
        public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options) { }
        public static bool CanCalculateGeometry(SpatialElement spatialElement) => spatialElement.Location != null && spatialElement.Boundary.Count > 0 && spatialElement.Area > 0;
        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement)
        {
            if (!CanCalculateGeometry(spatialElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The spatial element is not enclosed.");
            var given = spatialElement.Geometry?.OfType<Solid>().FirstOrDefault();
            if (given != null) return new SpatialElementGeometryResults(given);
            var z0 = (spatialElement.Level?.Elevation ?? 0) + spatialElement.BaseOffset;
            var h = spatialElement.UnboundedHeight;
            CurveLoop Loop(IList<BoundarySegment> l, double z) => new CurveLoop(l.Select(s => s.GetCurve().CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - s.GetCurve().GetEndPoint(0).Z)))));
            var bottom = new PlanarFace(spatialElement.Boundary.Select(l => Loop(l, z0)).ToList(), XYZ.BasisZ.Negate());
            var top = new PlanarFace(spatialElement.Boundary.Select(l => Loop(l, z0 + h)).ToList(), XYZ.BasisZ);
            // Unless a solid was given, the result has only a bottom and a top face, with no side
            // faces as in Revit's enclosed room solid. Its volume is area times height rather than
            // measured from the faces.
            return new SpatialElementGeometryResults(new Solid(new Face[] { bottom, top }) { VolumeValue = spatialElement.Area * h });
        }
    }

    public class SpatialElementGeometryResults
    {
        private readonly Solid _solid;
        internal SpatialElementGeometryResults(Solid solid) => _solid = solid;
        public Solid GetGeometry() => _solid;
    }

    public class PlanCircuit
    {
        internal Level Level;
        public PlanCircuit(IList<IList<BoundarySegment>> boundary) => Boundary = boundary;
        public IList<IList<BoundarySegment>> Boundary { get; }
        public double Area => Polygon2D.Area(Boundary);
        public int SideNum => Boundary.Count == 0 ? 0 : Boundary[0].Count;
        public UV GetPointInside() => Polygon2D.PointInside(Boundary);
        public bool IsRoomLocated
        {
            get
            {
                var p = GetPointInside();
                return p != null && Level != null && Level.Document.AllElements.OfType<Room>()
                    .Any(r => r.LevelId == Level.Id && r.ContainsPoint(new XYZ(p.U, p.V, Level.Elevation + r.BaseOffset)));
            }
        }
    }

    public class PlanCircuitSet : IEnumerable<PlanCircuit>
    {
        private readonly List<PlanCircuit> _items;
        internal PlanCircuitSet(IEnumerable<PlanCircuit> items) => _items = items.ToList();
        public IEnumerator<PlanCircuit> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PlanTopology
    {
        internal PlanTopology(Level level, Phase phase, IList<PlanCircuit> circuits)
        {
            Level = level; Phase = phase;
            foreach (var c in circuits) c.Level = level;
            Circuits = new PlanCircuitSet(circuits);
        }
        public Level Level { get; }
        public Phase Phase { get; }
        public PlanCircuitSet Circuits { get; }
    }

    public class ModelCurve : Element
    {
        public ModelCurve(Document document, Curve curve, SketchPlane sketchPlane, BuiltInCategory category) : base(document)
        {
            Location = new LocationCurve(curve);
            SketchPlane = sketchPlane;
            Category = Category.Of(category);
            LevelId = sketchPlane?.LevelId ?? ElementId.InvalidElementId;
        }
        public Curve GeometryCurve => ((LocationCurve)Location).Curve;
        public SketchPlane SketchPlane { get; }
    }

    public class ModelCurveArray : IEnumerable<ModelCurve>
    {
        private readonly List<ModelCurve> _items = new();
        public void Append(ModelCurve curve) => _items.Add(curve);
        public IEnumerator<ModelCurve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public Room(Document document, Level level, UV point) : base(document, level, point, BuiltInCategory.OST_Rooms) { UpperLimit = level; }
        internal bool IsPointInRoom(XYZ point) => ContainsPoint(point);
    }

    public class RoomTag : SpatialElementTag
    {
        public RoomTag(Document document, Room room, XYZ tagHeadPosition) : base(document, tagHeadPosition) => Room = room;
        public Room Room { get; }
    }

    public class Stairs : Element
    {
        public Stairs(Document document, ElementId baseLevelId) : base(document)
        {
            Category = Category.Of(BuiltInCategory.OST_Stairs);
            LevelId = baseLevelId;
            Bind(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, StorageType.ElementId, () => LevelId, v => LevelId = (ElementId)v);
            Bind(BuiltInParameter.STAIRS_HEIGHTOFFSET, StorageType.Double, null).Set(0.0);
        }
        public double BaseElevation { get; set; }
        public IList<ElementId> RunIds { get; set; } = new List<ElementId>();
        public IList<ElementId> LandingIds { get; set; } = new List<ElementId>();
        public IList<ElementId> SupportIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> GetStairsRuns() => RunIds.ToList();
        public ICollection<ElementId> GetStairsLandings() => LandingIds.ToList();
        public ICollection<ElementId> GetStairsSupports() => SupportIds.ToList();
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        public Space(Document document, Level level, UV point) : base(document, level, point, BuiltInCategory.OST_MEPSpaces) { UpperLimit = level; }
        public bool IsPointInSpace(XYZ point) => ContainsPoint(point);
        public double DesignCoolingLoad { get; set; }
        public double DesignHeatingLoad { get; set; }
        public double DesignSupplyAirflow { get; set; }
        public double DesignReturnAirflow { get; set; }
        public double NumberofPeople { get; set; }
        public Room Room => Location is LocationPoint lp
            ? Document.AllElements.OfType<Room>().FirstOrDefault(r => r.LevelId == LevelId && r.IsPointInRoom(new XYZ(lp.Point.X, lp.Point.Y, lp.Point.Z + BaseOffset + 1e-6)))
            : null;
    }

}
