/*
 * Wraps a Revit storage entity and tracks unsaved edits. SetFieldValue writes a field only when
 * the comparer finds the new value different from the current one, and then marks changes as
 * pending. SaveTo pushes the entity onto an element only when changes are pending or a save is
 * forced, then clears the flag, so values are set first and saved afterwards.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage;

public class StorageEntity
{
    /// <summary>
    /// Instances come only from FromEntity, which rejects a null entity.
    /// </summary>
    private StorageEntity() { }

    public Entity ApiEntity { get; private set; }
    public bool ChangesPending { get; private set; }

    public static StorageEntity FromEntity(Entity entity)
    {
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));

        return new StorageEntity()
        {
            ApiEntity = entity
        };
    }

    public void SaveTo(Element targetElement)
    {
        SaveTo(targetElement, false);
    }

    public void SaveTo(Element targetElement, bool forceSave)
    {
        if (forceSave || ChangesPending)
        {
            targetElement.SetEntity(ApiEntity);
            ChangesPending = false;
        }
    }

    public void SetFieldValue<T>(string fieldName, T newValue)
    {
        if (ApiEntity != null)
        {
            // The field is looked up by name in the entity's own schema.
            var field = ApiEntity.Schema.GetField(fieldName);
            SetFieldValue<T>(field, newValue);
        }
    }

    public void SetFieldValue<T>(Field targetField, T newValue)
    {
        if (ApiEntity != null && ValueUpdateNeeded(targetField, newValue))
        {
            ApiEntity.Set<T>(targetField, newValue);
            ChangesPending = true;
        }
    }

    bool ValueUpdateNeeded(Field targetField, object newValue)
    {
        if (ApiEntity != null)
        {
            var fieldComparer = new EntityFieldValueEqualityComparer(targetField);
            var oldValue = ApiEntity.GetFieldValue(targetField);
            // An update is needed only when the values differ. Setting 5 on a field that already
            // holds 5 writes nothing and leaves ChangesPending unchanged.
            return !fieldComparer.Equals(newValue, oldValue);
        }
        else
            return false;
    }
}
