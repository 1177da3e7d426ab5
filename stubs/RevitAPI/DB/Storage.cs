// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): schemas registered per session, entities stored per element and schema.
using System.Collections;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1 }
    public enum ContainerType { Simple, Array, Map }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new();
        private readonly List<Field> _fields;
        internal Schema(SchemaBuilder b)
        {
            GUID = b.Guid; SchemaName = b.Name;
            _fields = b.Fields.Select(f => new Field(this, f.Name, f.Container, f.Value, f.Key)).ToList();
        }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public IList<Field> ListFields() => _fields.ToList();
        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);
        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null; }
        internal static Schema Register(SchemaBuilder b)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(b.Guid)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                return Registry[b.Guid] = new Schema(b);
            }
        }
    }

    public class Field
    {
        internal Field(Schema schema, string name, ContainerType container, Type valueType, Type keyType)
        { Schema = schema; FieldName = name; ContainerType = container; ValueType = valueType; KeyType = keyType; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public Type ValueType { get; }
        public Type KeyType { get; }
        // Only map fields of non-measurable types are built here, so no field has a spec.
        public ForgeTypeId GetSpecTypeId() => new ForgeTypeId(string.Empty);
        internal Type ApiType => ContainerType switch
        {
            ContainerType.Array => typeof(IList<>).MakeGenericType(ValueType),
            ContainerType.Map => typeof(IDictionary<,>).MakeGenericType(KeyType, ValueType),
            _ => ValueType
        };
        internal object Default() => ContainerType switch
        {
            ContainerType.Array => Activator.CreateInstance(typeof(List<>).MakeGenericType(ValueType)),
            ContainerType.Map => Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(KeyType, ValueType)),
            _ => ValueType == typeof(string) ? string.Empty : ValueType == typeof(ElementId) ? ElementId.InvalidElementId
                : ValueType == typeof(XYZ) ? XYZ.Zero : ValueType == typeof(UV) ? UV.Zero : ValueType == typeof(Entity) ? new Entity() : Activator.CreateInstance(ValueType)
        };
        internal object Copy(object value) => value switch
        {
            null => null,
            IDictionary when ContainerType == ContainerType.Map => Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(KeyType, ValueType), value),
            IEnumerable when ContainerType == ContainerType.Array => Activator.CreateInstance(typeof(List<>).MakeGenericType(ValueType), value),
            Entity e => e.Copy(),
            _ => value
        };
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string name, ContainerType container, Type value, Type key) { Name = name; Container = container; Value = value; Key = key; }
        internal string Name, Doc = string.Empty;
        internal ContainerType Container;
        internal Type Value, Key;
        public FieldBuilder SetDocumentation(string documentation) { Doc = documentation; return this; }
    }

    public class SchemaBuilder
    {
        private static readonly HashSet<Type> ValueTypes = new() { typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(float), typeof(double), typeof(ElementId), typeof(Guid), typeof(string), typeof(XYZ), typeof(UV), typeof(Entity) };
        private static readonly HashSet<Type> KeyTypes = new() { typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(ElementId), typeof(Guid), typeof(string) };
        internal readonly List<FieldBuilder> Fields = new();
        internal Guid Guid;
        internal string Name, Vendor, Doc = string.Empty;
        internal AccessLevel Read = AccessLevel.Public, Write = AccessLevel.Public;
        public SchemaBuilder(Guid guid) => Guid = guid;
        private static bool IsIdentifier(string s) => s != null && Regex.IsMatch(s, "^[A-Za-z][A-Za-z0-9_]*$");
        public SchemaBuilder SetSchemaName(string schemaName) { if (!IsIdentifier(schemaName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid schema name."); Name = schemaName; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { Vendor = vendorId; return this; }
        /// <summary>
        /// The read and write access levels are only stored and never checked when entities are
        /// read or written, so no vendor restriction applies as it does in Revit.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { Read = readAccessLevel; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { Write = writeAccessLevel; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { Doc = documentation; return this; }
        private FieldBuilder Add(string name, ContainerType c, Type value, Type key)
        {
            if (!IsIdentifier(name) || Fields.Any(f => f.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid or duplicate field name " + name + ".");
            if (!ValueTypes.Contains(value) || (key != null && !KeyTypes.Contains(key))) throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported field type.");
            var f = new FieldBuilder(name, c, value, key);
            Fields.Add(f);
            return f;
        }
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(fieldName, ContainerType.Map, valueType, keyType);
        public Schema Finish()
        {
            if (Name == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            return Schema.Register(this);
        }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new();
        public Entity() { }
        public Entity(Schema schema)
        {
            Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
            foreach (var f in schema.ListFields()) _values[f.FieldName] = f.Default();
        }
        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null;

        internal Entity Copy()
        {
            var e = Schema == null ? new Entity() : new Entity(Schema);
            foreach (var f in Schema?.ListFields() ?? new List<Field>()) e._values[f.FieldName] = f.Copy(_values[f.FieldName]);
            return e;
        }

        private Field Check<T>(Field field)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (field == null || field.Schema.GUID != Schema.GUID) throw new System.ArgumentException("The field does not belong to the schema of this entity.");
            if (typeof(T) != field.ApiType) throw new System.ArgumentException($"The type {typeof(T)} does not match the field {field.FieldName}.");
            return field;
        }
        private Field FieldOf(string name) => Schema?.GetField(name) ?? throw new System.ArgumentException("No field named " + name + " in the schema.");

        public T Get<T>(Field field) { var f = Check<T>(field); return (T)f.Copy(_values[f.FieldName]); }
        public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));
        /// <summary>
        /// The unit is ignored and the stored value is returned as is, whereas Revit converts the
        /// value from internal units to the given unit.
        /// </summary>
        public T Get<T>(Field field, ForgeTypeId unitTypeId) => Get<T>(field);
        public void Set<T>(Field field, T value)
        {
            var f = Check<T>(field);
            if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
            _values[f.FieldName] = f.Copy(value);
        }
        public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);
    }

    public class DataStorage : Element
    {
        public DataStorage(Document document) : base(document) { }
        public static DataStorage Create(Document document) => new DataStorage(document);
    }
}
