// Stand-in for Revit's API (Autodesk.Revit.DB elements): elements with category, level, type, location, parameters and stored entities.
using System.IO;
using System.Collections;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        private readonly List<Parameter> _parameters = new();
        private readonly Dictionary<Guid, Entity> _entities = new();
        private string _name = string.Empty;
        private ElementId _typeId = ElementId.InvalidElementId;
        private Location _location;

        public Element(Document document)
        {
            Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            document.Add(this);
            // Each element gets its own fresh GUID before the hex id, while Revit's UniqueId uses
            // a GUID shared by elements created in the same editing session.
            UniqueId = $"{Guid.NewGuid()}-{Id.Value:x8}";
            Bind(BuiltInParameter.ELEM_CATEGORY_PARAM_MT, StorageType.ElementId, () => Category?.Id ?? ElementId.InvalidElementId);
            Bind(BuiltInParameter.ELEMENT_IS_ELEMENT_TYPE_PARAM, StorageType.Integer, () => this is ElementType ? 1 : 0);
            if (this is not ElementType)
                Bind(BuiltInParameter.PHASE_CREATED, StorageType.ElementId, () => CreatedPhaseId, v => CreatedPhaseId = (ElementId)v);
        }

        internal void AssignId(ElementId id) => Id = id;
        internal void Change<T>(T oldValue, Action<T> restore) => Document.Record(() => restore(oldValue));

        public Document Document { get; }
        public ElementId Id { get; private set; }
        public string UniqueId { get; }
        public bool IsValidObject => Document.Contains(this);
        public virtual string Name { get => _name; set { Change(_name, v => _name = v); _name = value; } }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public string CheckedOutBy { get; set; }
        public Location Location { get => _location; set { _location = value; if (value != null) value.Owner = this; } }
        public GeometryElement Geometry { get; set; }
        /// <summary>
        /// The view argument is ignored here, and the box always comes from the stored geometry or
        /// the location. In Revit, passing a view can give a view-specific box.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => Geometry?.GetBoundingBox() ?? Location switch
        {
            LocationCurve lc when lc.Curve.IsBound => GeometryElement.Bounds(lc.Curve.Tessellate()),
            LocationPoint lp => GeometryElement.Bounds(new[] { lp.Point }),
            _ => null
        };

        public ElementId GetTypeId() => _typeId;
        public virtual bool CanHaveTypeAssigned() => this is not ElementType && _typeId != ElementId.InvalidElementId;
        public ElementId ChangeTypeId(ElementId typeId)
        {
            // Only checks that the id names an ElementType, so any type is accepted. Revit also
            // rejects types that are not valid for this element.
            if (Document.GetElement(typeId) is not ElementType) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not an element type.");
            Change(_typeId, v => _typeId = v);
            _typeId = typeId;
            return Id;
        }
        public void SetTypeId(ElementId typeId) => _typeId = typeId ?? ElementId.InvalidElementId;

        internal virtual void OnDeleted() { }
        internal virtual bool DependsOn(Element deleted) => _typeId == deleted.Id && deleted is FamilySymbol;

        /// <summary>
        /// The options are ignored and the stored geometry is always returned. In Revit, the result
        /// depends on the options, such as detail level and view.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;

        internal Parameter Bind(BuiltInParameter bip, StorageType storageType, Func<object> get, Action<object> set = null) =>
            new Parameter(this, new InternalDefinition(bip), storageType, get, set);
        internal void AddParameter(Parameter p) { _parameters.RemoveAll(o => o.Matches(p.Definition)); _parameters.Add(p); }

        private void EnsureBoundParameters()
        {
            foreach (var (definition, binding) in Document.ParameterBindings.Entries)
            {
                if (definition is not ExternalDefinition ext || _parameters.Any(p => p.IsShared && p.GUID == ext.GUID)) continue;
                if (binding is not ElementBinding eb || !eb.Categories.Contains(Category)) continue;
                if ((binding is TypeBinding) != (this is ElementType)) continue;
                new Parameter(this, ext.Name, ext.StorageType, ext.GUID);
            }
        }

        public ParameterSet Parameters { get { EnsureBoundParameters(); return new ParameterSet(_parameters); } }
        public Parameter get_Parameter(BuiltInParameter parameterId) => _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);
        public Parameter get_Parameter(Guid guid) { EnsureBoundParameters(); return _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid); }
        public Parameter LookupParameter(string name) { EnsureBoundParameters(); return _parameters.FirstOrDefault(p => p.Definition.Name == name); }

        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
            return _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        }
        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            var guid = entity.SchemaGUID;
            var old = _entities.TryGetValue(guid, out var o) ? o : null;
            Document.Record(() => { if (old == null) _entities.Remove(guid); else _entities[guid] = old; });
            _entities[guid] = entity.Copy();
        }
        internal bool HasEntityOf(Guid schemaGuid) => _entities.ContainsKey(schemaGuid);

        /// <summary>
        /// Dispose does nothing here, while in Revit it releases the native object behind the
        /// managed wrapper.
        /// </summary>
        public void Dispose() { }
        public override string ToString() => $"{GetType().Name} {Id}: {Name}";
    }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document)
        {
            Bind(BuiltInParameter.ALL_MODEL_MANUFACTURER, StorageType.String, null);
            Bind(BuiltInParameter.ALL_MODEL_URL, StorageType.String, null);
        }
        /// <summary>
        /// In Revit, FamilyName is read-only on ElementType, so assigning it is not possible there.
        /// </summary>
        public virtual string FamilyName { get; set; } = string.Empty;
    }

    public abstract class Definition
    {
        public abstract string Name { get; }
        public StorageType StorageType { get; set; } = StorageType.String;
    }

    public class InternalDefinition : Definition
    {
        private readonly string _name;
        public InternalDefinition(BuiltInParameter builtInParameter) { BuiltInParameter = builtInParameter; _name = builtInParameter.ToString(); }
        public InternalDefinition(string name) { BuiltInParameter = BuiltInParameter.INVALID; _name = name; }
        public override string Name => _name;
        public BuiltInParameter BuiltInParameter { get; }
        public bool VariesAcrossGroups { get; private set; }
        public ICollection<ElementId> SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            VariesAcrossGroups = allowVaryBetweenGroups;
            return new List<ElementId>();
        }
    }

    public class ExternalDefinition : Definition
    {
        private readonly string _name;
        public ExternalDefinition(string name, Guid guid, StorageType storageType) { _name = name; GUID = guid; StorageType = storageType; }
        public override string Name => _name;
        public Guid GUID { get; }
    }

    public class Parameter
    {
        private object _value;
        private readonly Func<object> _get;
        private readonly Action<object> _set;
        private readonly Guid _guid;

        public Parameter(Element element, BuiltInParameter parameterId, StorageType storageType) : this(element, new InternalDefinition(parameterId), storageType, null, null) { }
        public Parameter(Element element, string name, StorageType storageType, Guid? sharedGuid = null)
            : this(element, sharedGuid.HasValue ? new ExternalDefinition(name, sharedGuid.Value, storageType) : new InternalDefinition(name), storageType, null, null) { }
        internal Parameter(Element element, Definition definition, StorageType storageType, Func<object> get, Action<object> set)
        {
            Element = element; Definition = definition; StorageType = storageType; _get = get; _set = set;
            IsReadOnly = get != null && set == null;
            _guid = definition is ExternalDefinition ext ? ext.GUID : Guid.Empty;
            element.AddParameter(this);
        }

        internal bool Matches(Definition d) => d is ExternalDefinition e ? IsShared && _guid == e.GUID
            : d is InternalDefinition i && Definition is InternalDefinition mine && (i.BuiltInParameter != BuiltInParameter.INVALID ? i.BuiltInParameter == mine.BuiltInParameter : i.Name == mine.Name && !IsShared);

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool IsShared => _guid != Guid.Empty;
        public Guid GUID => IsShared ? _guid : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
        private object Value => _get != null ? _get() : _value;
        public bool HasValue => Value != null && !(Value is string s && s.Length == 0);

        public double AsDouble() => StorageType == StorageType.Double && Value is double d ? d : 0;
        public int AsInteger() => StorageType == StorageType.Integer && Value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public ElementId AsElementId() => StorageType == StorageType.ElementId && Value is ElementId id ? id : ElementId.InvalidElementId;

        private bool Store(object value, StorageType type)
        {
            if (type != StorageType || IsReadOnly) return false;
            var old = Value;
            Element.Document.Record(() => Write(old));
            Write(value);
            return true;
        }
        private void Write(object value) { if (_set != null) _set(value); else _value = value; }
        public bool Set(double value) => Store(value, StorageType.Double);
        public bool Set(int value) => Store(value, StorageType.Integer);
        public bool Set(string value) => Store(value, StorageType.String);
        public bool Set(ElementId value) => Store(value, StorageType.ElementId);
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) => _items = items.ToList();
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ParameterElement : Element
    {
        public ParameterElement(Document document, InternalDefinition definition) : base(document) { Definition = definition; Name = definition.Name; }
        internal InternalDefinition Definition { get; }
        public InternalDefinition GetDefinition() => Definition;
    }

    public class SharedParameterElement : ParameterElement
    {
        public SharedParameterElement(Document document, ExternalDefinition definition) : base(document, new InternalDefinition(definition.Name)) => GuidValue = definition.GUID;
        public Guid GuidValue { get; }
        public static SharedParameterElement Lookup(Document document, Guid guid) => document.AllElements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }

    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) => Categories = categories;
        public CategorySet Categories { get; set; }
    }
    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() : base(new CategorySet()) { }
        public InstanceBinding(CategorySet categorySet) : base(categorySet) { }
    }
    public class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(new CategorySet()) { }
        public TypeBinding(CategorySet categorySet) : base(categorySet) { }
    }

    public abstract class DefinitionBindingMap
    {
        private readonly Document _doc;
        private readonly List<(Definition Definition, Binding Binding)> _entries = new();
        internal DefinitionBindingMap(Document document) => _doc = document;
        internal IEnumerable<(Definition, Binding)> Entries => _entries.ToList();
        private int IndexOf(Definition d) => _entries.FindIndex(e => Same(e.Definition, d));
        private static bool Same(Definition a, Definition b) => a is ExternalDefinition ea && b is ExternalDefinition eb ? ea.GUID == eb.GUID : a.Name == b.Name;
        public bool Contains(Definition key) => IndexOf(key) >= 0;
        public Binding this[Definition key] => IndexOf(key) is var i && i >= 0 ? _entries[i].Binding : null;
        public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            if (Contains(key)) return false;
            _entries.Add((key, item));
            if (key is ExternalDefinition ext && SharedParameterElement.Lookup(_doc, ext.GUID) == null) new SharedParameterElement(_doc, ext);
            return true;
        }
        public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            var i = IndexOf(key);
            if (i < 0) return Insert(key, item, parameterGroup);
            _entries[i] = (key, item);
            return true;
        }
    }

    public class BindingMap : DefinitionBindingMap
    {
        internal BindingMap(Document document) : base(document) { }
    }

    public class DefinitionFile
    {
        internal DefinitionFile(DefinitionGroups groups) => Groups = groups;
        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Read(string filename)
        {
            var groups = new DefinitionGroups();
            var byId = new Dictionary<string, DefinitionGroup>();
            foreach (var line in File.ReadAllLines(filename))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3) groups.Add(byId[f[1]] = new DefinitionGroup(f[2]));
                else if (f[0] == "PARAM" && f.Length >= 6)
                {
                    var type = f[3] switch { "TEXT" or "URL" or "MULTILINETEXT" => StorageType.String, "INTEGER" or "YESNO" => StorageType.Integer, "MATERIAL" or "FAMILYTYPE" => StorageType.ElementId, _ => StorageType.Double };
                    var def = new ExternalDefinition(f[2], Guid.Parse(f[1]), type);
                    if (!byId.TryGetValue(f[5], out var g)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Parameter group " + f[5] + " is missing.");
                    g.Definitions.Add(def);
                }
            }
            return new DefinitionFile(groups);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items = new();
        internal void Add(DefinitionGroup g) => _items.Add(g);
        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) => Name = name;
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new();
        internal void Add(Definition d) => _items.Add(d);
        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Location : APIObject
    {
        internal Element Owner;
        public abstract bool Move(XYZ translation);
        public abstract bool Rotate(Line axis, double angle);
        internal void Moved(Transform t) => (Owner as FamilyInstance)?.TransformConnectors(t);
    }

    public class LocationPoint : Location
    {
        private XYZ _point;
        internal Transform Orientation;
        public LocationPoint(XYZ point, double rotation = 0) { _point = point; Orientation = Transform.CreateRotation(XYZ.BasisZ, rotation); }
        public XYZ Point
        {
            get => _point;
            set { var t = Transform.CreateTranslation(value.Subtract(_point)); var old = _point; Owner?.Document.Record(() => _point = old); _point = value; Moved(t); }
        }
        public double Rotation => Math.Atan2(Orientation.BasisX.Y, Orientation.BasisX.X);
        public override bool Move(XYZ translation) { Point = _point.Add(translation); return true; }
        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            var (oldP, oldO) = (_point, Orientation);
            Owner?.Document.Record(() => { _point = oldP; Orientation = oldO; });
            _point = t.OfPoint(_point);
            Orientation = new Transform(Transform.Identity) { BasisX = t.OfVector(Orientation.BasisX), BasisY = t.OfVector(Orientation.BasisY), BasisZ = t.OfVector(Orientation.BasisZ) };
            Moved(t);
            return true;
        }
    }

    public class LocationCurve : Location
    {
        private Curve _curve;
        public LocationCurve(Curve curve) => _curve = curve;
        public Curve Curve
        {
            get => _curve;
            set { var old = _curve; Owner?.Document.Record(() => _curve = old); _curve = value; }
        }
        public override bool Move(XYZ translation) { Curve = _curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Curve = _curve.CreateTransformed(t);
            if (Owner is MEPCurve m) m.Rotated(t);
            return true;
        }
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }

    public enum FindReferenceTarget { Element }

    public class ReferenceWithContext
    {
        private readonly Reference _reference;
        public ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        public double Proximity { get; }
        public Reference GetReference() => _reference;
    }

    public class ReferenceIntersector : IDisposable
    {
        private readonly ElementFilter _filter;
        private readonly View3D _view;
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d) { _filter = filter; _view = view3d; }
        /// <summary>
        /// Setting this has no effect in this stub, because the search only walks this document's
        /// elements. In Revit, setting it makes the intersector also return hits inside linked
        /// models.
        /// </summary>
        public bool FindReferencesInRevitLinks { get; set; }
        internal IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var dir = direction.Normalize();
            var hits = new List<ReferenceWithContext>();
            foreach (var e in _view.Document.AllElements.Where(e => e is not ElementType && (_filter == null || _filter.PassesFilter(e)) && !_view.IsHidden(e)))
            {
                var triangles = e.Geometry?.Points() is { } pts && pts.Any() ? Triangles(e.Geometry).ToList() : new List<(XYZ, XYZ, XYZ)>();
                var t = triangles.Count > 0 ? triangles.Select(tr => CurveMath.RayTriangle(origin, dir, tr)).Where(d => d.HasValue).Min()
                    : e.get_BoundingBox(_view) is { } box ? RayBox(origin, dir, box.Min, box.Max) : null;
                if (t is double d)
                    hits.Add(new ReferenceWithContext(new Reference(e), d));
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => Find(origin, direction).FirstOrDefault();
        private static IEnumerable<(XYZ, XYZ, XYZ)> Triangles(GeometryElement g) => g.SelectMany(o => o switch
        {
            Solid s => s.Faces.SelectMany(f => f.Triangulate().TrianglesOf()),
            Mesh m => m.TrianglesOf(),
            GeometryInstance gi => Triangles(gi.GetInstanceGeometry()),
            GeometryElement ge => Triangles(ge),
            _ => Enumerable.Empty<(XYZ, XYZ, XYZ)>()
        });
        private static double? RayBox(XYZ o, XYZ d, XYZ min, XYZ max)
        {
            double t0 = 0, t1 = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (o[i] < min[i] || o[i] > max[i]) return null; continue; }
                double a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
                if (t0 > t1) return null;
            }
            return t0;
        }
        public void Dispose() { }
    }

    public class Family : Element
    {
        public Family(Document document) : base(document) => Bind(BuiltInParameter.FAMILY_CONTENT_PART_TYPE, StorageType.Integer, null).Set((int)PartType.Undefined);
        public bool IsEditable { get; set; } = true;
        public IList<Definition> InstanceParameters { get; } = new List<Definition>();
        internal Document FamilyDocument;
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.AllElements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class ConnectorElement
    {
        public Domain Domain { get; set; } = Domain.DomainHvac;
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ Direction { get; set; } = XYZ.BasisZ;
        public double Width { get; set; }
        public double Height { get; set; }
        public double Radius { get; set; }
        public MEPSystemClassification SystemClassification { get; set; }
    }

    public class FamilySymbol : ElementType
    {
        private bool _isActive;
        public FamilySymbol(Document document, Family family) : base(document)
        {
            Family = family;
            Category = family?.Category;
            // Door and window types carry their width and height.
            if (Category?.BuiltInCategory is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows)
            {
                Bind(BuiltInParameter.FAMILY_WIDTH_PARAM, StorageType.Double, null).Set(0.0);
                Bind(BuiltInParameter.FAMILY_HEIGHT_PARAM, StorageType.Double, null).Set(0.0);
            }
        }
        public Family Family { get; }
        /// <summary>
        /// The setter silently discards assignments, and the name always follows the family's own
        /// Name.
        /// </summary>
        public override string FamilyName { get => Family?.Name ?? string.Empty; set { } }
        public IList<ConnectorElement> ConnectorElements { get; } = new List<ConnectorElement>();
        public bool IsActive => _isActive;
        public void Activate() { Change(_isActive, v => _isActive = v); _isActive = true; }
        internal override bool DependsOn(Element deleted) => deleted == Family;
    }

    public class Instance : Element
    {
        public Instance(Document document) : base(document) { }
        public virtual Transform GetTransform()
        {
            if (Location is not LocationPoint lp) return Transform.Identity;
            return new Transform(lp.Orientation) { Origin = lp.Point };
        }
        public virtual Transform GetTotalTransform() => GetTransform();
    }
}
