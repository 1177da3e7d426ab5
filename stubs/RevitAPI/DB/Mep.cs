// Stand-in for Revit's API (MEP): connectors, MEP curves (ducts, pipes, cable trays), fittings, systems, insulation, sizes and routing preferences.
using System.Collections;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorType { End = 1, Curve = 2 }
    public enum ConnectorProfileType { Round, Rectangular, Oval }
    public enum MEPSystemClassification { UndefinedSystemClassification, SupplyAir, ReturnAir, ExhaustAir, SupplyHydronic, ReturnHydronic, Sanitary }
    public enum PartType { Undefined = 0, Transition = 8, Offset = 13, PipeFlange = 32, UGeneric = 33 }
    public enum RoutingPreferenceRuleGroupType { Segments, Elbows, Junctions, Transitions, Unions, Caps }
    public enum PreferredJunctionType { Tee, Tap }

    public class MEPConnectorInfo
    {
        internal MEPConnectorInfo(bool isPrimary) => IsPrimary = isPrimary;
        public bool IsPrimary { get; }
    }

    public class Connector
    {
        private readonly List<Connector> _refs = new();
        private XYZ _origin;
        private Transform _cs;
        private double _width, _height, _radius;
        private MEPSystem _system;

        /// <summary>
        /// Revit's Connector has no public constructor, because its connectors come from families
        /// and MEP curves; this stub lets callers build a free end connector from an origin and a
        /// direction, and it normalizes that direction first.
        /// </summary>
        public Connector(ConnectorManager manager, Domain domain, ConnectorProfileType shape, XYZ origin, XYZ direction)
            : this(manager, domain, shape, ConnectorType.End, origin, direction.Normalize()) { }
        internal Connector(ConnectorManager manager, Domain domain, ConnectorProfileType shape, ConnectorType type, XYZ origin, XYZ direction)
            : this(manager, domain, shape, type)
        {
            _origin = origin;
            _cs = Frame(origin, direction, null);
            Owner.Document.Record(() => manager.Items.Remove(this));
        }
        internal Connector(ConnectorManager manager, Domain domain, ConnectorProfileType shape, ConnectorType type)
        {
            ConnectorManager = manager; Domain = domain; Shape = shape; ConnectorType = type;
            Id = manager.Items.Count;
            manager.Items.Add(this);
        }

        internal static Transform Frame(XYZ origin, XYZ z, XYZ up)
        {
            up ??= Math.Abs(z.Z) < 0.99 ? XYZ.BasisZ : XYZ.BasisY;
            var y = up.Subtract(z.Multiply(up.DotProduct(z)));
            y = y.IsZeroLength() ? (Math.Abs(z.Z) < 0.99 ? XYZ.BasisZ : XYZ.BasisY) : y.Normalize();
            var t = Transform.Identity;
            t.Origin = origin; t.BasisZ = z; t.BasisY = y; t.BasisX = y.CrossProduct(z);
            return t;
        }

        private MEPCurve Curve => Owner as MEPCurve;
        public ConnectorManager ConnectorManager { get; }
        public Element Owner => ConnectorManager.Owner;
        public int Id { get; }
        public Domain Domain { get; }
        public ConnectorProfileType Shape { get; }
        public ConnectorType ConnectorType { get; }
        public MEPSystemClassification SystemClassification { get; set; }
        public XYZ Origin
        {
            get => Curve != null && ConnectorType == ConnectorType.End ? Curve.EndOf(Id) : _origin;
            set
            {
                if (Curve != null && ConnectorType == ConnectorType.End) { Curve.MoveEnd(Id, value); return; }
                var old = _origin;
                Owner.Document.Record(() => _origin = old);
                _origin = value;
            }
        }
        public Transform CoordinateSystem
        {
            get
            {
                if (Curve != null && ConnectorType == ConnectorType.End)
                {
                    var d = Curve.EndOf(1).Subtract(Curve.EndOf(0)).Normalize();
                    return Frame(Origin, Id == 0 ? d.Negate() : d, Curve.Up);
                }
                var t = new Transform(_cs) { Origin = Origin };
                return t;
            }
        }
        internal void ApplyTransform(Transform t)
        {
            _origin = t.OfPoint(_origin);
            _cs = new Transform(_cs) { BasisX = t.OfVector(_cs.BasisX), BasisY = t.OfVector(_cs.BasisY), BasisZ = t.OfVector(_cs.BasisZ) };
        }
        public double Width { get => Curve != null ? Curve.Width : _width; set { if (Curve != null) Curve.Width = value; else _width = value; } }
        public double Height { get => Curve != null ? Curve.Height : _height; set { if (Curve != null) Curve.Height = value; else _height = value; } }
        public double Radius { get => Curve != null ? Curve.Diameter / 2 : _radius; set { if (Curve != null) Curve.Diameter = 2 * value; else _radius = value; } }
        public bool IsConnected => _refs.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(_refs);
        public void ConnectTo(Connector connector)
        {
            if (connector == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(connector));
            if (connector == this || connector.Owner == Owner) throw new Autodesk.Revit.Exceptions.ArgumentException("A connector cannot connect to its own element.");
            if (_refs.Contains(connector)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connection already exists.");
            if (connector.Domain != Domain) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors have different domains.");
            _refs.Add(connector); connector._refs.Add(this);
            Owner.Document.Record(() => { _refs.Remove(connector); connector._refs.Remove(this); });
            var systems = Around().Concat(connector.Around()).Where(x => x != null).Distinct().ToList();
            foreach (var other in systems.Skip(1)) MEPSystem.Merge(systems[0], other);
        }
        public void DisconnectFrom(Connector connector)
        {
            if (!_refs.Contains(connector)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
            _refs.Remove(connector); connector._refs.Remove(this);
            Owner.Document.Record(() => { _refs.Add(connector); connector._refs.Add(this); });
        }
        private IEnumerable<MEPSystem> Around() => Owner is MEPCurve c ? new[] { c.MEPSystem }
            : Owner is FamilyInstance fi ? fi.MEPModel.ConnectorManager.Items.SelectMany(x => x._refs).Select(r => r.Owner).OfType<MEPCurve>().Select(m => m.MEPSystem) : Enumerable.Empty<MEPSystem>();
        internal void DisconnectAll() { foreach (var c in _refs.ToList()) DisconnectFrom(c); }
        public MEPSystem MEPSystem
        {
            get => Curve != null ? Curve.MEPSystem : _system ?? _refs.Select(r => r.Owner).OfType<MEPCurve>().Select(c => c.MEPSystem).FirstOrDefault(s => s != null);
            set => _system = value;
        }
        private MEPSystemClassification Classification => Curve == null && SystemClassification != MEPSystemClassification.UndefinedSystemClassification
            ? SystemClassification : (MEPSystem?.Document.GetElement(MEPSystem.GetTypeId()) as MEPSystemType)?.SystemClassification ?? SystemClassification;
        public DuctSystemType DuctSystemType => Domain != Domain.DomainHvac ? DuctSystemType.UndefinedSystemType : MechanicalSystem.TypeOf(Classification);
        public PipeSystemType PipeSystemType => Domain != Domain.DomainPiping ? PipeSystemType.UndefinedSystemType : PipingSystem.TypeOf(Classification);
        public MEPConnectorInfo GetMEPConnectorInfo() => Owner is FamilyInstance ? new MEPConnectorInfo(Id == 0) : null;
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        /// <summary>
        /// Only enumeration is offered here, unlike Revit's ConnectorSet, which also has Size and
        /// IsEmpty.
        /// </summary>
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) => _items = items.ToList();
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConnectorManager
    {
        internal readonly List<Connector> Items = new();
        internal ConnectorManager(Element owner) => Owner = owner;
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(Items);
    }

    public class MEPModel
    {
        internal MEPModel(FamilyInstance owner) { Owner = owner; ConnectorManager = new ConnectorManager(owner); }
        internal FamilyInstance Owner { get; }
        public ConnectorManager ConnectorManager { get; }
    }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(FamilyInstance owner) : base(owner) { }
        public PartType PartType => (PartType)(Owner.Symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE)?.AsInteger() ?? 0);
    }

    public class ElementSet : IEnumerable<Element>
    {
        /// <summary>
        /// Nothing in this stub ever adds to this list, so every ElementSet enumerates as empty;
        /// Revit's ElementSet also has Insert, Size and IsEmpty, which this stub lacks.
        /// </summary>
        private readonly List<Element> _items = new();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MEPCurve : Element
    {
        private double _diameter, _width, _height;
        internal XYZ Up;

        protected MEPCurve(Document document, ElementId typeId, ElementId levelId, XYZ start, XYZ end, BuiltInCategory category, Domain domain) : base(document)
        {
            SetTypeId(typeId);
            LevelId = levelId;
            Category = Category.Of(category);
            Location = new LocationCurve(Line.CreateBound(start, end));
            var d = end.Subtract(start).Normalize();
            Up = Math.Abs(d.Z) < 0.99 ? XYZ.BasisZ : XYZ.BasisY;
            ConnectorManager = new ConnectorManager(this);
            var shape = (document.GetElement(typeId) as MEPCurveType)?.Shape ?? ConnectorProfileType.Round;
            new Connector(ConnectorManager, domain, shape, ConnectorType.End);
            new Connector(ConnectorManager, domain, shape, ConnectorType.End);
            Bind(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, () => ((LocationCurve)Location).Curve.Length);
            Bind(BuiltInParameter.RBS_START_LEVEL_PARAM, StorageType.ElementId, () => LevelId, v => LevelId = (ElementId)v);
            Bind(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, null);
            InsulationLiningBase.BindReference(this);
        }

        internal ConnectorProfileType Shape => ConnectorManager.Items[0].Shape;
        internal Connector AddCurveConnector(XYZ point, XYZ direction) =>
            new Connector(ConnectorManager, ConnectorManager.Items[0].Domain, Shape, ConnectorType.Curve, point, direction.IsZeroLength() ? XYZ.BasisZ : direction.Normalize());
        internal XYZ EndOf(int index) => ((LocationCurve)Location).Curve.GetEndPoint(index);
        internal void MoveEnd(int index, XYZ point)
        {
            var lc = (LocationCurve)Location;
            lc.Curve = index == 0 ? Line.CreateBound(point, EndOf(1)) : Line.CreateBound(EndOf(0), point);
        }
        internal void Rotated(Transform t) { var old = Up; Document.Record(() => Up = old); Up = t.OfVector(Up); }

        public ConnectorManager ConnectorManager { get; }
        /// <summary>
        /// This property has a public setter in this stub, while in Revit MEPCurve.MEPSystem is
        /// read-only.
        /// </summary>
        public MEPSystem MEPSystem { get; set; }
        public double Diameter { get => _diameter; set { var o = _diameter; Document.Record(() => _diameter = o); _diameter = value; } }
        public double Width { get => _width; set { var o = _width; Document.Record(() => _width = o); _width = value; } }
        public double Height { get => _height; set { var o = _height; Document.Record(() => _height = o); _height = value; } }
        internal override void OnDeleted() { foreach (var c in ConnectorManager.Items) c.DisconnectAll(); }
    }

    public class MEPCurveType : ElementType
    {
        public MEPCurveType(Document document, ConnectorProfileType shape) : base(document) => Shape = shape;
        public ConnectorProfileType Shape { get; }
        public RoutingPreferenceManager RoutingPreferenceManager { get; } = new RoutingPreferenceManager();
        public FamilySymbol Transition { get; set; }
        public FamilySymbol Union { get; set; }
    }

    public class RoutingPreferenceManager
    {
        private readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> _rules = new();
        public PreferredJunctionType PreferredJunctionType { get; set; } = PreferredJunctionType.Tee;
        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) => Rules(groupType).Add(rule);
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Rules(groupType).Count;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index) => Rules(groupType)[index];
        private List<RoutingPreferenceRule> Rules(RoutingPreferenceRuleGroupType g) => _rules.TryGetValue(g, out var l) ? l : _rules[g] = new List<RoutingPreferenceRule>();
    }

    public class RoutingPreferenceRule
    {
        private readonly List<RoutingCriterionBase> _criteria = new();
        public RoutingPreferenceRule(ElementId mepPartId, string description) { MEPPartId = mepPartId; Description = description; }
        public ElementId MEPPartId { get; set; }
        public string Description { get; set; }
        public int NumberOfCriteria => _criteria.Count;
        public void AddCriterion(RoutingCriterionBase criterion) => _criteria.Add(criterion);
        public RoutingCriterionBase GetCriterion(int index) => _criteria[index];
    }

    public abstract class RoutingCriterionBase { }

    public class PrimarySizeCriterion : RoutingCriterionBase
    {
        public PrimarySizeCriterion(double minimumSize, double maximumSize) { MinimumSize = minimumSize; MaximumSize = maximumSize; }
        public double MinimumSize { get; set; }
        public double MaximumSize { get; set; }
    }

    public class MEPSize
    {
        /// <summary>
        /// The constructor ignores innerDiameter, outerDiameter and usedInSizing, so this stub has
        /// no InnerDiameter, OuterDiameter or UsedInSizing, which Revit's MEPSize exposes.
        /// </summary>
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        { NominalDiameter = nominalDiameter; UsedInSizeLists = usedInSizeLists; }
        public double NominalDiameter { get; }
        public bool UsedInSizeLists { get; }
    }

    public class Segment : Element
    {
        private readonly List<MEPSize> _sizes = new();
        public Segment(Document document) : base(document) { }
        public ICollection<MEPSize> GetSizes() => _sizes.OrderBy(s => s.NominalDiameter).ToList();
        public void AddSize(MEPSize size) { _sizes.RemoveAll(s => Math.Abs(s.NominalDiameter - size.NominalDiameter) < 1e-9); _sizes.Add(size); }
    }

    public class MEPSystemType : ElementType
    {
        public MEPSystemType(Document document, MEPSystemClassification classification) : base(document) => SystemClassification = classification;
        public MEPSystemClassification SystemClassification { get; }
    }

    public abstract class MEPSystem : Element
    {
        protected MEPSystem(Document document, ElementId typeId, BuiltInCategory category) : base(document)
        {
            SetTypeId(typeId);
            Category = Category.Of(category);
            var typeName = document.GetElement(typeId)?.Name ?? "System";
            Name = typeName + " " + (document.AllElements.OfType<MEPSystem>().Count(s => s.GetTypeId() == typeId));
        }
        internal static void Merge(MEPSystem keep, MEPSystem other)
        {
            if (keep == null || other == null || keep == other || keep.GetTypeId() != other.GetTypeId()) return;
            foreach (var c in keep.Document.AllElements.OfType<MEPCurve>().Where(c => c.MEPSystem == other).ToList())
            {
                c.MEPSystem = keep;
                keep.Document.Record(() => c.MEPSystem = other);
            }
            keep.Document.Delete(other.Id);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType, SupplyAir, ReturnAir, ExhaustAir }
    public enum DuctShape { Round, Rectangular, Oval }

    public class MechanicalSystemType : MEPSystemType
    {
        public MechanicalSystemType(Document document, MEPSystemClassification classification) : base(document, classification) { }
    }

    public class MechanicalSystem : MEPSystem
    {
        public MechanicalSystem(Document document, ElementId typeId) : base(document, typeId, BuiltInCategory.OST_DuctSystem) { }
        internal static DuctSystemType TypeOf(MEPSystemClassification c) =>
            c == MEPSystemClassification.SupplyAir ? DuctSystemType.SupplyAir : c == MEPSystemClassification.ReturnAir ? DuctSystemType.ReturnAir
            : c == MEPSystemClassification.ExhaustAir ? DuctSystemType.ExhaustAir : DuctSystemType.UndefinedSystemType;
    }

    public class DuctType : MEPCurveType
    {
        public DuctType(Document document, ConnectorProfileType shape) : base(document, shape) => Category = Category.Of(BuiltInCategory.OST_DuctCurves);
    }

    public class Duct : MEPCurve
    {
        /// <summary>
        /// Revit's Duct has no public constructor and is made through Duct.Create; here the
        /// constructor is public and skips the system type, duct type and level checks that Create
        /// runs.
        /// </summary>
        public Duct(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ start, XYZ end)
            : base(document, ductTypeId, levelId, start, end, BuiltInCategory.OST_DuctCurves, Domain.DomainHvac)
        {
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId) MEPSystem = new MechanicalSystem(document, systemTypeId);
            Bind(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double, () => Shape == ConnectorProfileType.Round ? Diameter : null, v => Diameter = (double)v);
            Bind(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, () => Shape != ConnectorProfileType.Round ? Width : null, v => Width = (double)v);
            Bind(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, () => Shape != ConnectorProfileType.Round ? Height : null, v => Height = (double)v);
        }
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (document.GetElement(systemTypeId) is not MEPSystemType) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a duct system type.");
            if (document.GetElement(ductTypeId) is not MEPCurveType) throw new Autodesk.Revit.Exceptions.ArgumentException("ductTypeId is not a duct type.");
            if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            return new Duct(document, systemTypeId, ductTypeId, levelId, startPoint, endPoint);
        }
    }

    public class DuctInsulationType : ElementType
    {
        public DuctInsulationType(Document document) : base(document) { }
    }

    public class DuctInsulation : InsulationLiningBase
    {
        /// <summary>
        /// Revit's DuctInsulation is made only through Create; this public constructor skips the
        /// host and type checks that Create runs.
        /// </summary>
        public DuctInsulation(Document document, ElementId hostElementId, ElementId typeId, double thickness)
            : base(document, hostElementId, typeId, thickness, BuiltInCategory.OST_DuctInsulations) { }
        public static DuctInsulation Create(Document document, ElementId hostElementId, ElementId typeId, double thickness)
        {
            var host = document.GetElement(hostElementId);
            if (host is not Duct && host?.Category?.BuiltInCategory is not (BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_DuctAccessory or BuiltInCategory.OST_FlexDuctCurves))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host cannot take duct insulation.");
            if (document.GetElement(typeId) is not DuctInsulationType) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a duct insulation type.");
            return new DuctInsulation(document, hostElementId, typeId, thickness);
        }
    }

    public class DuctSizes : IEnumerable<MEPSize>
    {
        internal readonly List<MEPSize> Items = new();
        public IEnumerator<MEPSize> GetEnumerator() => Items.OrderBy(s => s.NominalDiameter).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DuctSizeSettings : IEnumerable<KeyValuePair<DuctShape, DuctSizes>>
    {
        private readonly Dictionary<DuctShape, DuctSizes> _sizes = new() { [DuctShape.Round] = new(), [DuctShape.Rectangular] = new(), [DuctShape.Oval] = new() };
        public static DuctSizeSettings GetDuctSizeSettings(Document document) => document.Singleton<DuctSizeSettings>();
        public bool AddSize(DuctShape shape, MEPSize size) { _sizes[shape].Items.Add(size); return true; }
        public IEnumerator<KeyValuePair<DuctShape, DuctSizes>> GetEnumerator() => _sizes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType, SupplyHydronic, ReturnHydronic, Sanitary }

    public class PipingSystemType : MEPSystemType
    {
        public PipingSystemType(Document document, MEPSystemClassification classification) : base(document, classification) { }
    }

    public class PipingSystem : MEPSystem
    {
        public PipingSystem(Document document, ElementId typeId) : base(document, typeId, BuiltInCategory.OST_PipingSystem) { }
        public PipeSystemType SystemType => TypeOf((Document.GetElement(GetTypeId()) as MEPSystemType)?.SystemClassification ?? MEPSystemClassification.UndefinedSystemClassification);
        internal static PipeSystemType TypeOf(MEPSystemClassification c) => c switch
        {
            MEPSystemClassification.SupplyHydronic => PipeSystemType.SupplyHydronic, MEPSystemClassification.ReturnHydronic => PipeSystemType.ReturnHydronic,
            MEPSystemClassification.Sanitary => PipeSystemType.Sanitary, _ => PipeSystemType.UndefinedSystemType
        };
    }

    public class PipeType : MEPCurveType
    {
        public PipeType(Document document) : base(document, ConnectorProfileType.Round) => Category = Category.Of(BuiltInCategory.OST_PipeCurves);
    }

    public class Pipe : MEPCurve
    {
        /// <summary>
        /// Revit's Pipe has no public constructor and is made through Pipe.Create; here the
        /// constructor is public and skips the system type, pipe type and level checks that Create
        /// runs.
        /// </summary>
        public Pipe(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ start, XYZ end)
            : base(document, pipeTypeId, levelId, start, end, BuiltInCategory.OST_PipeCurves, Domain.DomainPiping)
        {
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId) MEPSystem = new PipingSystem(document, systemTypeId);
            Bind(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double, () => Diameter, v => Diameter = (double)v);
        }
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (document.GetElement(systemTypeId) is not MEPSystemType) throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not a piping system type.");
            if (document.GetElement(pipeTypeId) is not MEPCurveType) throw new Autodesk.Revit.Exceptions.ArgumentException("pipeTypeId is not a pipe type.");
            if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            return new Pipe(document, systemTypeId, pipeTypeId, levelId, startPoint, endPoint);
        }
    }

    public class PipeSegment : Segment
    {
        public PipeSegment(Document document) : base(document) { }
    }

    public class PipeInsulationType : ElementType
    {
        public PipeInsulationType(Document document) : base(document) { }
    }

    public class PipeInsulation : InsulationLiningBase
    {
        /// <summary>
        /// Revit's PipeInsulation is made only through Create; this public constructor skips the
        /// host and type checks that Create runs.
        /// </summary>
        public PipeInsulation(Document document, ElementId hostElementId, ElementId typeId, double thickness)
            : base(document, hostElementId, typeId, thickness, BuiltInCategory.OST_PipeInsulations) { }
        public static PipeInsulation Create(Document document, ElementId hostElementId, ElementId typeId, double thickness)
        {
            var host = document.GetElement(hostElementId);
            if (host is not Pipe && host?.Category?.BuiltInCategory is not (BuiltInCategory.OST_PipeFitting or BuiltInCategory.OST_PipeAccessory or BuiltInCategory.OST_FlexPipeCurves))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host cannot take pipe insulation.");
            if (document.GetElement(typeId) is not PipeInsulationType) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a pipe insulation type.");
            return new PipeInsulation(document, hostElementId, typeId, thickness);
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTrayType : MEPCurveType
    {
        public CableTrayType(Document document) : base(document, ConnectorProfileType.Rectangular) => Category = Category.Of(BuiltInCategory.OST_CableTray);
    }

    public abstract class CableTrayConduitBase : MEPCurve
    {
        protected CableTrayConduitBase(Document document, ElementId typeId, ElementId levelId, XYZ start, XYZ end, BuiltInCategory category)
            : base(document, typeId, levelId, start, end, category, Domain.DomainCableTrayConduit) { }
    }

    public class CableTray : CableTrayConduitBase
    {
        /// <summary>
        /// Revit's CableTray has no public constructor and is made through CableTray.Create; here
        /// the constructor is public and skips the type and level checks that Create runs.
        /// </summary>
        public CableTray(Document document, ElementId cableTrayTypeId, XYZ start, XYZ end, ElementId levelId)
            : base(document, cableTrayTypeId, levelId, start, end, BuiltInCategory.OST_CableTray)
        {
            Bind(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, StorageType.Double, () => Width, v => Width = (double)v);
            Bind(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, StorageType.Double, () => Height, v => Height = (double)v);
        }
        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            if (document.GetElement(cableTrayType) is not MEPCurveType) throw new Autodesk.Revit.Exceptions.ArgumentException("cableTrayType is not a cable tray type.");
            if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            return new CableTray(document, cableTrayType, startPoint, endPoint, levelId);
        }
        public XYZ CurveNormal => Up;
    }

    public class CableTraySizes : IEnumerable<MEPSize>
    {
        private readonly List<MEPSize> _items = new();
        public static CableTraySizes GetCableTraySizes(Document document) => document.Singleton<CableTraySizes>();
        public void AddSize(MEPSize size) => _items.Add(size);
        public IEnumerator<MEPSize> GetEnumerator() => _items.OrderBy(s => s.NominalDiameter).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ElectricalSystem : MEPSystem
    {
        public ElectricalSystem(Document document, ElementId typeId) : base(document, typeId, BuiltInCategory.OST_ElectricalCircuit) { }
        public string PanelName { get; set; } = string.Empty;
    }
}

namespace Autodesk.Revit.DB
{
    public abstract class InsulationLiningBase : Element
    {
        protected InsulationLiningBase(Document document, ElementId hostElementId, ElementId typeId, double thickness, BuiltInCategory category) : base(document)
        {
            HostElementId = hostElementId;
            SetTypeId(typeId);
            Thickness = thickness;
            Category = Category.Of(category);
            Name = document.GetElement(typeId)?.Name ?? string.Empty;
        }
        public ElementId HostElementId { get; }
        public double Thickness { get; set; }
        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId elementId) =>
            document.AllElements.OfType<InsulationLiningBase>().Where(i => i.HostElementId == elementId).Select(i => i.Id).ToList();
        private static InsulationLiningBase Of(Element host) => host.Document.AllElements.OfType<InsulationLiningBase>().FirstOrDefault(i => i.HostElementId == host.Id);
        internal static void BindReference(Element host)
        {
            host.Bind(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE, StorageType.String, () => Of(host) is { } ins ? host.Document.GetElement(ins.GetTypeId())?.Name : null);
            host.Bind(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS, StorageType.Double, () => Of(host)?.Thickness);
        }
        internal override bool DependsOn(Element deleted) => deleted.Id == HostElementId;
    }
}
