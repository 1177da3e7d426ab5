using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage
{
    public static class EntityExtension
    {
        /// <summary>
        /// Get value from entity by generic method.
        /// </summary>
        /// <param name="entity">Entity to get value from.</param>
        /// <param name="field">Field that defines type of value and subfields.</param>
        /// <returns>Value from entity.</returns>
        public static object GetFieldValue(this Entity entity, Field field)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            if (field == null)
            {
                throw new ArgumentNullException("field");
            }

            // Entities store values by container kind; each kind needs its own typed Get call.
            switch (field.ContainerType)
            {
                case ContainerType.Simple: return GetFieldValueSimple(entity, field);

                case ContainerType.Array:  return GetFieldValueArray(entity, field);

                case ContainerType.Map:    return GetFieldValueMap(entity, field);

                default: throw new InvalidOperationException(String.Format("Unknown field container type: {0}",
                    field.ContainerType.ToString()));
            }
        }

        /// <summary>
        /// Get simple field value from entity.
        /// </summary>
        /// <param name="entity">Entity to get value from.</param>
        /// <param name="field">Field that defines type of value and subfields.</param>
        /// <returns>Value from entity.</returns>
        private static object GetFieldValueSimple(Entity entity, Field field)
        {
            // Also true when reached from GetFieldValueArray, so array fields come back as
            // IList<T> of the element type.
            var getFieldIList = (field.ContainerType == ContainerType.Array); // true when the field holds a list of values

            // Entity.Get needs the exact CLR type at compile time, so each supported value type
            // gets its own branch.
            if (field.ValueType == typeof(Boolean))            { if (getFieldIList) return entity.Get<IList<Boolean>>(field);                 else return entity.Get<Boolean>(field); }
            else if (field.ValueType == typeof(Byte))          { if (getFieldIList) return entity.Get<IList<Byte>>(field);                    else return entity.Get<Byte>(field); }
            else if (field.ValueType == typeof(Int16))         { if (getFieldIList) return entity.Get<IList<Int16>>(field);                   else return entity.Get<Int16>(field); }
            else if (field.ValueType == typeof(Int32))         { if (getFieldIList) return entity.Get<IList<Int32>>(field);                   else return entity.Get<Int32>(field); }
            else if (field.ValueType == typeof(Single))        { if (getFieldIList) return entity.Get<IList<Single>>(field, GetFieldUnit(field)); else return entity.Get<Single>(field, GetFieldUnit(field)); }
            else if (field.ValueType == typeof(Double))        { if (getFieldIList) return entity.Get<IList<Double>>(field, GetFieldUnit(field)); else return entity.Get<Double>(field, GetFieldUnit(field)); }
            else if (field.ValueType == typeof(ElementId))     { if (getFieldIList) return entity.Get<IList<ElementId>>(field);               else return entity.Get<ElementId>(field); }
            else if (field.ValueType == typeof(Guid))          { if (getFieldIList) return entity.Get<IList<Guid>>(field);                    else return entity.Get<Guid>(field); }
            else if (field.ValueType == typeof(String))        { if (getFieldIList) return entity.Get<IList<String>>(field);                  else return entity.Get<String>(field); }
            else if (field.ValueType == typeof(XYZ))           { if (getFieldIList) return entity.Get<IList<XYZ>>(field, GetFieldUnit(field));    else return entity.Get<XYZ>(field, GetFieldUnit(field)); }
            else if (field.ValueType == typeof(UV))            { if (getFieldIList) return entity.Get<IList<UV>>(field, GetFieldUnit(field));     else return entity.Get<UV>(field, GetFieldUnit(field)); }
            else if (field.ValueType == typeof(Entity))        { if (getFieldIList) return entity.Get<IList<Entity>>(field);                  else return entity.Get<Entity>(field); }
            else
                throw new InvalidOperationException(String.Format("Unknown field value type: {0}",
                                                                   field.ValueType.ToString()));
        }

        /// <summary>
        /// Get array field value from entity.
        ///
        /// Note: array fields are read with the same operation used for simple fields.
        /// </summary>
        /// <param name="entity">Entity to get value from.</param>
        /// <param name="field">Field that defines type of value and subfields.</param>
        /// <returns>Value from entity.</returns>
        private static object GetFieldValueArray(Entity entity, Field field)
        {
            return GetFieldValueSimple(entity, field);
        }

        /// <summary>
        /// Get unit to read a field with: the internal unit of its spec, else the first valid unit.
        /// </summary>
        /// <param name="field">Field whose spec defines the valid units.</param>
        /// <returns>Unit to pass to Entity.Get.</returns>
        private static ForgeTypeId GetFieldUnit(Field field)
        {
            IList<ForgeTypeId> units = UnitUtils.GetValidUnits(field.GetSpecTypeId());
            foreach (ForgeTypeId unit in units)
            {
                if (UnitUtils.ConvertToInternalUnits(1.0, unit) == 1.0)
                    return unit;
            }
            return units[0];
        }

        /// <summary>
        /// Get map field value from entity.
        /// </summary>
        /// <param name="entity">Entity to get value from.</param>
        /// <param name="field">Field that defines type of value and subfields.</param>
        /// <returns>Value from entity.</returns>
        private static object GetFieldValueMap(Entity entity, Field field)
        {
            // Only string-to-string maps are read; any other map field throws
            // InvalidOperationException, which also stops EntitiesEqual.
            if (field.ValueType == typeof(String) && field.KeyType == typeof(String))
                return entity.Get<IDictionary<String, String>>(field);
            else
                throw new InvalidOperationException(String.Format("Unknown / unsupported map field value type: {0}",
                                                                   field.ValueType.ToString()));
        }
    }
}
