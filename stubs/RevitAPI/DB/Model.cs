// Stand-in for Revit's API (Autodesk.Revit.DB model elements): family instances, levels, views, phases, locations, hosts and materials.
using System.Collections;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Instance
    {
        private MEPModel _mepModel;
        public FamilyInstance(Document document, FamilySymbol symbol, XYZ location, Level level, StructuralType structuralType = StructuralType.NonStructural)
            : this(document, symbol, location, level, structuralType, true) { }
        internal FamilyInstance(Document document, FamilySymbol symbol, XYZ location, Level level, StructuralType structuralType, bool symbolConnectors)
            : this(document, symbol, level, structuralType) { Location = new LocationPoint(location); if (symbolConnectors) AddSymbolConnectors(); }
        public FamilyInstance(Document document, FamilySymbol symbol, Curve curve, Level level, StructuralType structuralType = StructuralType.NonStructural)
            : this(document, symbol, level, structuralType) { Location = new LocationCurve(curve); AddSymbolConnectors(); }
        private FamilyInstance(Document document, FamilySymbol symbol, Level level, StructuralType structuralType) : base(document)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(symbol));
            SetTypeId(symbol.Id);
            Category = symbol.Category ?? symbol.Family?.Category;
            Name = symbol.Name;
            LevelId = level?.Id ?? ElementId.InvalidElementId;
            foreach (var bip in new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM })
                Bind(bip, StorageType.ElementId, () => LevelId, v => LevelId = (ElementId)v);
            foreach (var d in symbol.Family?.InstanceParameters ?? new List<Definition>()) new Parameter(this, d, d.StorageType, null, null);
            Bind(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, null);
            Bind(BuiltInParameter.DOOR_NUMBER, StorageType.String, null);
            InsulationLiningBase.BindReference(this);
        }

        private void AddSymbolConnectors()
        {
            var t = GetTransform();
            foreach (var ce in Symbol.ConnectorElements)
            {
                _ = new Connector(MEPModel.ConnectorManager, ce.Domain, ce.Shape, t.OfPoint(ce.Origin), t.OfVector(ce.Direction))
                    { Width = ce.Width, Height = ce.Height, Radius = ce.Radius, SystemClassification = ce.SystemClassification };
            }
        }

        internal void TransformConnectors(Transform t)
        {
            if (_mepModel == null) return;
            foreach (var c in _mepModel.ConnectorManager.Connectors) c.ApplyTransform(t);
        }

        public FamilySymbol Symbol
        {
            get => Document.GetElement(GetTypeId()) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }
        public Element Host { get; set; }
        public Autodesk.Revit.DB.Mechanical.Space Space { get; set; }
        public bool HandFlipped { get; private set; }
        public bool FacingFlipped { get; private set; }
        /// <summary>
        /// Toggles the flag and returns true on every call, with no check whether the instance can
        /// be flipped.
        /// </summary>
        public bool flipHand() { HandFlipped = !HandFlipped; return true; }
        public bool flipFacing() { FacingFlipped = !FacingFlipped; return true; }
        public XYZ HandOrientation => GetTransform().BasisX;
        public XYZ FacingOrientation => GetTransform().BasisY;
        public override Transform GetTransform()
        {
            var t = base.GetTransform();
            if (Location is LocationCurve lc && lc.Curve.IsBound)
            {
                var d = lc.Curve.GetEndPoint(1).Subtract(lc.Curve.GetEndPoint(0)).Normalize();
                t = Transform.Identity;
                t.Origin = lc.Curve.GetEndPoint(0); t.BasisX = d;
                t.BasisY = XYZ.BasisZ.CrossProduct(d).IsZeroLength() ? XYZ.BasisY : XYZ.BasisZ.CrossProduct(d).Normalize();
                t.BasisZ = d.CrossProduct(t.BasisY);
            }
            if (HandFlipped) t.BasisX = t.BasisX.Negate();
            if (FacingFlipped) t.BasisY = t.BasisY.Negate();
            return t;
        }
        public MEPModel MEPModel
        {
            get
            {
                if (_mepModel != null) return _mepModel;
                var cat = Category?.BuiltInCategory;
                return _mepModel = cat is BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_PipeFitting or BuiltInCategory.OST_CableTrayFitting
                    ? new MechanicalFitting(this)
                    : new MEPModel(this);
            }
        }
        internal override bool DependsOn(Element deleted) => base.DependsOn(deleted) || deleted == Host;
        internal override void OnDeleted() { if (_mepModel != null) foreach (var c in _mepModel.ConnectorManager.Connectors) c.DisconnectAll(); }
    }

    public abstract class DatumPlane : Element
    {
        protected DatumPlane(Document document) : base(document) { }
        /// <summary>
        /// Empty body: this stub changes no extents, whereas Revit's method maximizes the datum's
        /// 3D extents.
        /// </summary>
        public void Maximize3DExtents() { }
    }

    public class Level : DatumPlane
    {
        public Level(Document document, double elevation) : base(document)
        {
            Elevation = elevation;
            Category = Category.Of(BuiltInCategory.OST_Levels);
            var n = document.AllElements.OfType<Level>().Count();
            while (document.AllElements.OfType<Level>().Any(l => l.Name == "Level " + n)) n++;
            base.Name = "Level " + n;
            Bind(BuiltInParameter.LEVEL_IS_BUILDING_STORY, StorageType.Integer, null).Set(1);
            Bind(BuiltInParameter.LEVEL_IS_STRUCTURAL, StorageType.Integer, null).Set(0);
        }
        public static Level Create(Document document, double elevation) => new Level(document, elevation);
        public double Elevation { get; set; }
        /// <summary>
        /// Returns Elevation unchanged, with no regard to the project base point, which Revit's
        /// ProjectElevation measures from.
        /// </summary>
        public double ProjectElevation => Elevation;
        public override string Name
        {
            get => base.Name;
            set
            {
                if (string.IsNullOrEmpty(value) || Document.AllElements.OfType<Level>().Any(l => l != this && l.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name is not unique.");
                base.Name = value;
            }
        }
    }

    /// <summary>
    /// Only two of Revit's many view types exist in this stub.
    /// </summary>
    public enum ViewType { FloorPlan = 1, ThreeD = 4 }
    /// <summary>
    /// Only two of Revit's view families exist in this stub.
    /// </summary>
    public enum ViewFamily { FloorPlan = 1, ThreeDimensional = 3 }

    public class View : Element
    {
        private readonly HashSet<ElementId> _hidden = new();
        public View(Document document, ViewType viewType) : base(document) { ViewType = viewType; Category = Category.Of(BuiltInCategory.OST_Views); }
        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }
        public Level GenLevel { get; set; }
        public SketchPlane SketchPlane { get; set; }
        public void HideElements(ICollection<ElementId> elementIds) { foreach (var id in elementIds) _hidden.Add(id); }
        internal bool IsHidden(Element e) => _hidden.Contains(e.Id) || (GenLevel != null && e.LevelId != ElementId.InvalidElementId && e.LevelId != GenLevel.Id);
    }

    public class View3D : View
    {
        public View3D(Document document) : base(document, ViewType.ThreeD) { }
    }

    public class ViewPlan : View
    {
        public ViewPlan(Document document, Level level) : base(document, ViewType.FloorPlan) { GenLevel = level; LevelId = ElementId.InvalidElementId; }
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType vft || vft.ViewFamily != ViewFamily.FloorPlan)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a plan view type.");
            if (document.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var view = new ViewPlan(document, level) { Name = level.Name };
            view.SetTypeId(vft.Id);
            view.SketchPlane = SketchPlane.Create(document, levelId);
            return view;
        }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document, ViewFamily viewFamily) : base(document) => ViewFamily = viewFamily;
        public ViewFamily ViewFamily { get; }
    }

    public class SketchPlane : Element
    {
        public SketchPlane(Document document, Plane plane) : base(document) => Plane = plane;
        internal Plane Plane { get; }
        public bool IsSuitableForModelElements { get; set; } = true;
        public static SketchPlane Create(Document document, ElementId datumId)
        {
            if (document.GetElement(datumId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("datumId is not a level.");
            return new SketchPlane(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation))) { Name = level.Name, LevelId = level.Id };
        }
    }

    public class Phase : Element
    {
        public Phase(Document document) : base(document) { }
    }

    public class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> _items = new();
        public void Append(Phase phase) => _items.Add(phase);
        public IEnumerator<Phase> GetEnumerator() => _items.Where(p => p.IsValidObject).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public class ProjectLocation : Element
    {
        private XYZ _offset = XYZ.Zero;
        private double _angle;
        public ProjectLocation(Document document) : base(document) { }
        public ProjectPosition GetProjectPosition(XYZ point)
        {
            var q = Transform.CreateRotation(XYZ.BasisZ, _angle).OfPoint(point).Add(_offset);
            return new ProjectPosition(q.X, q.Y, q.Z, _angle);
        }
        public void SetProjectPosition(XYZ point, ProjectPosition position)
        {
            _angle = position.Angle;
            _offset = new XYZ(position.EastWest, position.NorthSouth, position.Elevation).Subtract(Transform.CreateRotation(XYZ.BasisZ, _angle).OfPoint(point));
        }
    }

    public class BasePoint : Element
    {
        public BasePoint(Document document, bool isShared) : base(document) { IsShared = isShared; Position = XYZ.Zero; }
        public bool IsShared { get; }
        public XYZ Position { get; set; }
        public XYZ SharedPosition { get { var p = Document.ActiveProjectLocation.GetProjectPosition(Position); return new XYZ(p.EastWest, p.NorthSouth, p.Elevation); } }
        public static BasePoint GetProjectBasePoint(Document document) => document.AllElements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared);
        public static BasePoint GetSurveyPoint(Document document) => document.AllElements.OfType<BasePoint>().FirstOrDefault(b => b.IsShared);
    }

    public class ProjectInfo : Element
    {
        public ProjectInfo(Document document) : base(document) { Name = "Project Information"; }
    }

    public class Material : Element
    {
        public Material(Document document, string name) : base(document) { Name = name; Category = Category.Of(BuiltInCategory.OST_Materials); }
        public static ElementId Create(Document document, string name)
        {
            if (!IsNameUnique(document, name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The material name is not unique.");
            return new Material(document, name).Id;
        }
        public static bool IsNameUnique(Document document, string name) => !document.AllElements.OfType<Material>().Any(m => m.Name == name);
        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public string MaterialClass { get; set; } = string.Empty;
        public Color SurfaceForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public Color CutForegroundPatternColor { get; set; } = new Color(0, 0, 0);
    }

    public class HostObject : Element
    {
        public HostObject(Document document) : base(document) { }
    }

    public class CurtainGrid
    {
        public IList<ElementId> MullionIds { get; set; } = new List<ElementId>();
        public IList<ElementId> PanelIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> GetMullionIds() => MullionIds.ToList();
        public ICollection<ElementId> GetPanelIds() => PanelIds.ToList();
    }

    public class CurtainGridSet : IEnumerable<CurtainGrid>
    {
        private readonly List<CurtainGrid> _items = new();
        public void Insert(CurtainGrid grid) => _items.Add(grid);
        public IEnumerator<CurtainGrid> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Wall : HostObject
    {
        public Wall(Document document, Curve curve, ElementId levelId) : base(document)
        {
            Location = new LocationCurve(curve);
            LevelId = levelId;
            Category = Category.Of(BuiltInCategory.OST_Walls);
            Bind(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, () => ((LocationCurve)Location).Curve.Length);
        }
        public double Width { get; set; }
        public CurtainGrid CurtainGrid { get; set; }
    }

    public class RoofBase : HostObject
    {
        public RoofBase(Document document) : base(document)
        {
            Category = Category.Of(BuiltInCategory.OST_Roofs);
            Bind(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double, null).Set(0.0);
        }
        public CurtainGridSet CurtainGrids { get; set; } = new CurtainGridSet();
    }

    public class FootPrintRoof : RoofBase
    {
        public FootPrintRoof(Document document) : base(document) { }
    }

    public class GenericForm : Element
    {
        public GenericForm(Document document) : base(document) { }
    }

    public class Sketch : Element
    {
        public Sketch(Document document, CurveArrArray profile) : base(document) => Profile = profile;
        public CurveArrArray Profile { get; }
    }

    public class Extrusion : GenericForm
    {
        public Extrusion(Document document, Sketch sketch, double startOffset, double endOffset) : base(document) { Sketch = sketch; StartOffset = startOffset; EndOffset = endOffset; }
        public Sketch Sketch { get; }
        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
    }

    public class DirectShape : Element
    {
        public DirectShape(Document document, ElementId categoryId) : base(document) => Category = Category.Of((BuiltInCategory)categoryId.Value);
    }

    public class RevitLinkType : ElementType
    {
        public RevitLinkType(Document document) : base(document) => Bind(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, StorageType.Integer, null).Set(0);
    }

    public class RevitLinkInstance : Instance
    {
        private readonly Document _linkDocument;
        public RevitLinkInstance(Document document, Document linkDocument) : base(document) => _linkDocument = linkDocument;
        public Document GetLinkDocument() => _linkDocument;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}
