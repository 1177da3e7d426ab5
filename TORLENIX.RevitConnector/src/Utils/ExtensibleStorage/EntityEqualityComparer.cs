using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using TORLENIX.RevitConnector.Utils.Comparers;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage
{
    /// <summary>
    /// This class provides methods for comparing Entities.
    /// </summary>
    public class EntityEqualityComparer : IEqualityComparer<Entity>
    {
        /// <summary>
        /// Checks if two entities are equal. First checks whether the schema IDs differ,
        /// next iterates through fields in the entity and check if fields are equal.
        /// </summary>
        /// <param name="entity1">First entity to compare</param>
        /// <param name="entity2">Second entity to compare</param>
        /// <returns>True when entities are equal, false otherwise.</returns>
        public static bool EntitiesEqual(Entity entity1, Entity entity2)
        {
            // If entities are not valid, don't compare, return true
            if (entity1?.IsValid() == false && entity2?.IsValid() == false)
            {
                return true;
            }

            if ((entity1?.IsValid() == false) || (entity2?.IsValid() == false))
            {
                return false;
            }

            // Two null entities are equal; a null entity differs from a non-null one.
            if (entity1 == null || entity2 == null)
            {
                return entity1 == entity2;
            }

            // If Schema IDs are different, then return false.
            if (entity1 != null)
            {
                // Both entities are non-null here, so their schema GUIDs are compared directly.
                if (!entity1.SchemaGUID.Equals(entity2?.SchemaGUID))
                {
                    return false;
                }
            }

            // Both entities are non-null and share a schema here.
            foreach (Field field in entity1.Schema.ListFields())
            {
                object value1 = entity1.GetFieldValue(field);
                object value2 = entity2.GetFieldValue(field);

                // Fields null on both sides are skipped; a field null on one side only makes the
                // entities differ.
                if (value1 != null || value2 != null)
                {
                    if (value1 == null || value2 == null)
                    {
                        return false;
                    }
                    // Use comparer according to the container type of the field
                    EntityFieldValueEqualityComparer entityFieldValueCompare = new(field);
                    bool areValuesEqual = entityFieldValueCompare.Equals(value1, value2);
                    if (!areValuesEqual)
                    {
                        return false;
                    }
                }
            }

            // All entity fields are compared and are equal. This means entities are also equal.
            return true;
        }

        public virtual bool Equals(Entity entity1, Entity entity2)
        {
            return EntitiesEqual(entity1, entity2);
        }

        /// <summary>
        /// Hashes by schema only, so equal entities always share a hash, while entities of one
        /// schema all collide.
        /// </summary>
        public virtual int GetHashCode(Entity entity)
        {
            return entity != null && entity.IsValid() ? entity.SchemaGUID.GetHashCode() : 0;
        }
    }
}
