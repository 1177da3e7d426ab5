// Stand-in for Revit's API (Autodesk.Revit.Creation): the creation calls add real elements, with connectors and parameters, to the in-memory document.
// NewFamilyInstance(XYZ, FamilySymbol, Level, StructuralType) takes the location's Z from the level, as Revit does: the instance
// stands at the level's elevation plus that Z (the other overloads, MoveTo and Location are in model coordinates).
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }

    public abstract class ItemFactoryBase
    {
        internal readonly Autodesk.Revit.DB.Document Doc;
        internal ItemFactoryBase(Autodesk.Revit.DB.Document document) => Doc = document;

        private static void CheckSymbol(FamilySymbol symbol)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(symbol));
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
        }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            CheckSymbol(symbol);
            return new FamilyInstance(Doc, symbol, new XYZ(location.X, location.Y, location.Z + (level?.ProjectElevation ?? 0)), level, structuralType);
        }
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            CheckSymbol(symbol);
            return new FamilyInstance(Doc, symbol, curve, level, structuralType);
        }
    }

    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(Autodesk.Revit.DB.Document document) : base(document) { }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(Autodesk.Revit.DB.Document document) : base(document) { }

        private PlanCircuit CircuitAt(Level level, UV point, bool spaces) =>
            Doc.Phases.Reverse().SelectMany(p => Doc.CircuitsOf(level, p, spaces)).FirstOrDefault(c => Polygon2D.Contains(c.Boundary, point.U, point.V));

        public Room NewRoom(Room room, PlanCircuit circuit)
        {
            if (circuit == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(circuit));
            if (circuit.IsRoomLocated) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A room is already placed in the circuit.");
            var p = circuit.GetPointInside() ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The circuit is not closed.");
            room ??= new Room(Doc, circuit.Level, null);
            room.LevelId = circuit.Level.Id;
            room.UpperLimit ??= circuit.Level;
            room.Location = new LocationPoint(new XYZ(p.U, p.V, circuit.Level.Elevation));
            room.Boundary = circuit.Boundary;
            return room;
        }
        public Room NewRoom(Level level, UV point)
        {
            var room = new Room(Doc, level, point);
            room.Boundary = CircuitAt(level, point, false)?.Boundary ?? room.Boundary;
            return room;
        }
        public Space NewSpace(Level level, UV point)
        {
            var space = new Space(Doc, level, point);
            space.Boundary = CircuitAt(level, point, true)?.Boundary ?? space.Boundary;
            return space;
        }
        public Space NewSpace(Level level, Phase phase, UV point) { var s = NewSpace(level, point); s.CreatedPhaseId = phase.Id; return s; }

        private ModelCurveArray NewLines(SketchPlane sketchPlane, CurveArray curves, View view, BuiltInCategory category)
        {
            var result = new ModelCurveArray();
            var levelId = sketchPlane != null && sketchPlane.LevelId != ElementId.InvalidElementId ? sketchPlane.LevelId : view?.GenLevel?.Id ?? ElementId.InvalidElementId;
            foreach (var c in curves) result.Append(new ModelCurve(Doc, c, sketchPlane, category) { LevelId = levelId });
            var list = result.ToList();
            if (list.Count > 2 && list[^1].GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(list[0].GeometryCurve.GetEndPoint(0), 1e-6)
                && list.Zip(list.Skip(1)).All(p => p.First.GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(p.Second.GeometryCurve.GetEndPoint(0), 1e-6)))
            {
                var loop = (levelId, category, list);
                Doc.SeparationLoops.Add(loop);
                Doc.Record(() => Doc.SeparationLoops.Remove(loop));
            }
            return result;
        }
        public ModelCurveArray NewSpaceBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view) => NewLines(sketchPlane, curves, view, BuiltInCategory.OST_MEPSpaceSeparationLines);
        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view) => NewLines(sketchPlane, curves, view, BuiltInCategory.OST_RoomSeparationLines);

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => NewFitting(RoutingPreferenceRuleGroupType.Elbows, null, connector1, connector2);
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) => NewFitting(RoutingPreferenceRuleGroupType.Junctions, null, connector1, connector2, connector3);
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => NewFitting(RoutingPreferenceRuleGroupType.Transitions, t => t.Transition, connector1, connector2);
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => NewFitting(RoutingPreferenceRuleGroupType.Unions, t => t.Union, connector1, connector2);
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            if (connector == null || curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(connector == null ? nameof(connector) : nameof(curve));
            var onTrunk = ((LocationCurve)curve.Location).Curve.Project(connector.Origin).XYZPoint;
            var trunkConnector = curve.AddCurveConnector(onTrunk, connector.Origin.Subtract(onTrunk));
            return NewFitting(RoutingPreferenceRuleGroupType.Junctions, null, connector, trunkConnector);
        }

        private FamilyInstance NewFitting(RoutingPreferenceRuleGroupType group, Func<MEPCurveType, FamilySymbol> legacy, params Connector[] connectors)
        {
            if (connectors.Any(c => c == null)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            var curve = connectors.Select(c => c.Owner).OfType<MEPCurve>().FirstOrDefault() ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No connector belongs to an MEP curve.");
            var type = Doc.GetElement(curve.GetTypeId()) as MEPCurveType;
            var first = connectors[0];
            var size = first.Shape == ConnectorProfileType.Round ? first.Radius * 2 : first.Width;
            FamilySymbol symbol = null;
            var manager = type?.RoutingPreferenceManager;
            for (int i = 0; symbol == null && manager != null && i < manager.GetNumberOfRules(group); i++)
            {
                var rule = manager.GetRule(group, i);
                var fits = Enumerable.Range(0, rule.NumberOfCriteria).Select(rule.GetCriterion).OfType<PrimarySizeCriterion>().All(c => size >= c.MinimumSize && size <= c.MaximumSize);
                if (fits) symbol = Doc.GetElement(rule.MEPPartId) as FamilySymbol;
            }
            symbol ??= type == null ? null : legacy?.Invoke(type);
            if (symbol == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No fitting is defined for this connection in the routing preferences.");
            if (!symbol.IsActive) symbol.Activate();
            var fitting = new FamilyInstance(Doc, symbol, first.Origin, Doc.GetElement(curve.LevelId) as Level, StructuralType.NonStructural, false);
            if (fitting.Category == null)
                fitting.Category = Category.GetCategory(Doc, first.Domain switch { Domain.DomainPiping => BuiltInCategory.OST_PipeFitting, Domain.DomainCableTrayConduit => BuiltInCategory.OST_CableTrayFitting, _ => BuiltInCategory.OST_DuctFitting });
            foreach (var c in connectors)
            {
                var fc = new Connector(fitting.MEPModel.ConnectorManager, c.Domain, c.Shape, c.Origin, c.CoordinateSystem.BasisZ.Negate())
                    { Width = c.Width, Height = c.Height, Radius = c.Radius };
                fc.ConnectTo(c);
            }
            return fitting;
        }
    }
}
