using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage
{
    /// <summary>
    /// This class provides extension methods for the Autodesk.Revit.DB.Element class.
    /// </summary>
    public static class ElementExtension
    {
        /// <summary>
        /// Add or replace assigned entity to the element and return a value 
        /// indicating whether the Element.SetEntity has been called or not.
        /// Set entity if there were no entity assigned to this element previously.
        /// Replace previuosly assigned entity if comparison of the new and old entity values failed.
        /// </summary>
        /// <param name="element">Element to assign entity to</param>
        /// <param name="entity">Entity to be assigned to the element      
        /// <returns>True when new entity was assigned to the element successfully, 
        /// false properties are the same and the old entity was kept.</returns>
        public static bool SetEntityCompare(this Element element, Entity entity)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            // Reads the current entity of the same schema so the write can be skipped when nothing
            // changed.
            var oldEntity = element.GetEntity(entity.Schema);
            return SetEntityCompare(element, entity, oldEntity);
        }


        /// <summary>
        /// Add or replace assigned entity to the element and return a value 
        /// indicating whether the Element.SetEntity has been called or not.
        /// Set entity if there were no entity assigned to this element previously.
        /// Replace previuosly assigned entity if comparison of the new and old entity values failed.
        /// </summary>
        /// <param name="element">Element to assign entity to</param>
        /// <param name="newEntity">New entity to be assigned to the element      
        /// <returns>True when new entity was assigned to the element successfully, 
        /// false properties are the same and the old entity was kept.</returns>
        public static bool SetEntityCompare(this Element element, Entity newEntity, Entity oldEntity)
        {
            // Calls SetEntity only when the values differ, so unchanged data causes no document
            // change; writing still needs an open transaction.
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            // Check if assigned entity is different then new entity
            if (!EntityEqualityComparer.EntitiesEqual(newEntity, oldEntity))
            {
                element.SetEntity(newEntity);
                return true;
            }

            return false;
        }

        public static void SetEntity(this Element element, StorageEntity entity)
        {
            SetEntity(element, entity, false);
        }

        /// <summary>
        /// forceSet is passed to StorageEntity.SaveTo, which decides when the write happens.
        /// </summary>
        public static void SetEntity(this Element element, StorageEntity entity, bool forceSet)
        {
            entity.SaveTo(element, forceSet);
        }
    }
}
