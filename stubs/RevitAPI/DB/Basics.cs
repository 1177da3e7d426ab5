// Stand-in for Revit's API (Autodesk.Revit.DB basics): ids, units, categories, enums the connector uses.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) => Value = id;
        public ElementId(BuiltInCategory category) => Value = (long)category;
        public long Value { get; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) => TypeId = typeId;
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Meters => new("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareMeters => new("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicMeters => new("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId LitersPerSecond => new("autodesk.unit.unit:litersPerSecond-1.0.1");
        public static ForgeTypeId Watts => new("autodesk.unit.unit:watts-1.0.1");
        public static ForgeTypeId Pascals => new("autodesk.unit.unit:pascals-1.0.1");
        public static ForgeTypeId Kilograms => new("autodesk.unit.unit:kilograms-1.0.1");
        public static ForgeTypeId Amperes => new("autodesk.unit.unit:amperes-1.0.1");
        public static ForgeTypeId Celsius => new("autodesk.unit.unit:celsius-1.0.1");
    }

    public static class SpecTypeId { }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData => new("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Data => new("autodesk.parameter.group:data-1.0.0");
    }

    public static class UnitUtils
    {
        // Internal units: feet, square/cubic feet, kg·ft²/s³ for power, kg/(ft·s²) for pressure, kelvin.
        private static readonly Dictionary<string, (double Factor, double Offset)> Units = new()
        {
            [UnitTypeId.Millimeters.TypeId] = (1 / 304.8, 0),
            [UnitTypeId.Meters.TypeId] = (1 / 0.3048, 0),
            [UnitTypeId.SquareMeters.TypeId] = (1 / (0.3048 * 0.3048), 0),
            [UnitTypeId.CubicMeters.TypeId] = (1 / (0.3048 * 0.3048 * 0.3048), 0),
            [UnitTypeId.LitersPerSecond.TypeId] = (0.001 / (0.3048 * 0.3048 * 0.3048), 0),
            [UnitTypeId.Watts.TypeId] = (1 / (0.3048 * 0.3048), 0),
            [UnitTypeId.Pascals.TypeId] = (0.3048, 0),
            [UnitTypeId.Kilograms.TypeId] = (1, 0),
            [UnitTypeId.Amperes.TypeId] = (1, 0),
            [UnitTypeId.Celsius.TypeId] = (1, 273.15),
        };
        private static (double Factor, double Offset) Of(ForgeTypeId unit) =>
            unit != null && Units.TryGetValue(unit.TypeId, out var u) ? u : throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown unit " + unit);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) { var u = Of(unitTypeId); return value * u.Factor + u.Offset; }
        public static IList<ForgeTypeId> GetValidUnits(ForgeTypeId specTypeId) => throw new Autodesk.Revit.Exceptions.ArgumentException("Not a measurable spec: " + specTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) { var u = Of(unitTypeId); return (value - u.Offset) / u.Factor; }
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Doors = -2000023, OST_Windows = -2000014, OST_Floors = -2000032, OST_Roofs = -2000035,
        OST_Stairs = -2000120, OST_Ramps = -2000180, OST_Columns = -2000100, OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320, OST_EdgeSlab = -2000196, OST_Rooms = -2000160, OST_MEPSpaces = -2003600,
        OST_Levels = -2000240, OST_Views = -2000279, OST_Materials = -2000700,
        OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_DuctAccessory = -2008016, OST_DuctTerminal = -2008013,
        OST_FlexDuctCurves = -2008020, OST_DuctInsulations = -2008123, OST_DuctSystem = -2008015,
        OST_PipeCurves = -2008044, OST_PipeFitting = -2008049, OST_PipeAccessory = -2008055, OST_FlexPipeCurves = -2008050,
        OST_PipeInsulations = -2008122, OST_PipingSystem = -2008043, OST_PlumbingFixtures = -2001160, OST_Sprinklers = -2008099,
        OST_MechanicalEquipment = -2001140, OST_ElectricalEquipment = -2001040, OST_CableTray = -2008130, OST_CableTrayFitting = -2008126,
        OST_ElectricalCircuit = -2008037, OST_MEPSpaceSeparationLines = -2003700, OST_RoomSeparationLines = -2000066,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_MANUFACTURER = -1002002, ALL_MODEL_URL = -1002006,
        CURVE_ELEM_LENGTH = -1004005, DOOR_NUMBER = -1012200, ELEMENT_IS_ELEMENT_TYPE_PARAM = -1002101,
        ELEM_CATEGORY_PARAM_MT = -1140362, FAMILY_BASE_LEVEL_PARAM = -1001107, FAMILY_CONTENT_PART_TYPE = -1002102,
        FAMILY_HEIGHT_PARAM = -1001300, FAMILY_LEVEL_PARAM = -1001117, FAMILY_WIDTH_PARAM = -1001301,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001120, LEVEL_IS_BUILDING_STORY = -1007112, LEVEL_IS_STRUCTURAL = -1007113,
        PHASE_CREATED = -1012100, RBS_CABLETRAY_HEIGHT_PARAM = -1140148, RBS_CABLETRAY_WIDTH_PARAM = -1140149,
        RBS_CURVE_DIAMETER_PARAM = -1114120, RBS_CURVE_HEIGHT_PARAM = -1114123, RBS_CURVE_WIDTH_PARAM = -1114124,
        RBS_PIPE_DIAMETER_PARAM = -1140222, RBS_REFERENCE_INSULATION_THICKNESS = -1140208, RBS_REFERENCE_INSULATION_TYPE = -1140209,
        RBS_START_LEVEL_PARAM = -1114104, ROOF_LEVEL_OFFSET_PARAM = -1002103, ROOM_NAME = -1006901, ROOM_NUMBER = -1006902,
        ROOM_OCCUPANCY_AREA_PER_OCCUPANT = -1155302, ROOM_OCCUPANCY_NUMBER = -1155301, SCHEDULE_LEVEL_PARAM = -1001113,
        STAIRS_BASE_LEVEL_PARAM = -1007200, STAIRS_HEIGHTOFFSET = -1007205, STRUCTURAL_FRAME_CUT_LENGTH = -1001375,
        VIEW_PHASE = -1012107, WALL_ATTR_ROOM_BOUNDING = -1001108,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> All = new();
        private Category(BuiltInCategory bic) { BuiltInCategory = bic; Name = bic.ToString().Replace("OST_", ""); }
        public static Category GetCategory(Document document, BuiltInCategory builtInCategory) => Of(builtInCategory);
        internal static Category Of(BuiltInCategory bic) { lock (All) { if (!All.TryGetValue(bic, out var c)) All[bic] = c = new Category(bic); return c; } }
        public BuiltInCategory BuiltInCategory { get; }
        public ElementId Id => new ElementId(BuiltInCategory);
        public string Name { get; set; }
        public bool AllowsBoundParameters { get; set; } = true;
    }

    public class Categories : IEnumerable<Category>
    {
        public Category this[BuiltInCategory builtInCategory] => builtInCategory == BuiltInCategory.INVALID ? null : Category.Of(builtInCategory);
        public IEnumerator<Category> GetEnumerator() => Enum.GetValues<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID).Select(Category.Of).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new();
        public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
    }

    public abstract class APIObject : IDisposable
    {
        public void Dispose() { }
    }
}
