using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage
{
    /// <summary>
    /// Wraps one schema entity on one element. The entity is loaded lazily on first use and kept
    /// until Reset.
    /// </summary>
    public abstract class ElementStorage
    {
        /// <summary>
        /// The Element to which this ElementStorage applies.
        /// </summary>
        Element elem = null;

        /// <summary>
        /// Extensible storage schema we are operating with.
        /// </summary>
        Schema schema = null;
        
        /// <summary>
        /// Data entity
        /// </summary>
        private StorageEntity entity;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ElementStorage(Element element, Schema schema)
        {
            // The fields are assigned before the null checks, so a failed check still leaves them
            // set on the half-built object.
            this.elem = element;
            this.schema = schema;
            if (null == elem)
            {
                throw new ArgumentNullException("elem");
            }

            if (null == this.schema)
            {
                throw new ArgumentNullException("schema");
            }

            // Deleted or otherwise invalid elements are refused at construction.
            if (!element.IsValidObject)
            {
                throw new InvalidOperationException("Element is not valid.");
            }
        }

        #region Properties

        /// <summary>
        /// Extensible Storage schema attached to this data settings
        /// </summary>
        public Schema Schema => schema;
        
        /// <summary>
        /// Revit API entity owning the data storage.
        /// Obsolete: do not use, use methods of this class to get and set values.
        /// </summary>
        public Entity Entity => entity?.ApiEntity;

        /// <summary>
        /// Returns true when the Element or the Schema of this data repository is null, 
        /// or the element has no entity or its entity is invalid.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Reading this property can load the entity from the element.
                LoadElementData();
                if (entity?.ApiEntity == null)
                    return true;

                if (!entity.ApiEntity.IsValid())
                    return true;

                return false;
            }
        }

        /// <summary>
        /// The Element to which this DataStorageElement applies.
        /// </summary>
        public Element Elem => elem;

        protected StorageEntity StorageEntity => entity;

        #endregion // Properties 

        /// <summary>
        /// Reset the storage. Entity is not immediately read from Revit,
        /// but lazy loading is used when actually needed.
        /// </summary>
        public void Reset()
        {
            // Drops the cached entity, so unsaved changes are lost and the next access reads the
            // element again.
            entity = null;
        }

        /// <summary>
        /// Return the string value stored in this ElementStorage
        /// under the given field name for the Element to which we apply.
        /// </summary>
        public string ValueStr(string fieldName)
        {
            // If we don't have any entity associated with this storage, return empty string
            LoadElementData();
            // A field name the schema does not define throws ArgumentException, which is
            // swallowed; the empty-string default is returned.
            if (IsEmpty)
            {
                return string.Empty;
            }

            string value = string.Empty;
            try
            {
                value = entity?.ApiEntity?.Get<string>(fieldName) ?? string.Empty;
            }
            catch (ArgumentException)
            {

            }
            return value;
        }

        /// <summary>
        /// Return the int value stored in this ElementStorage
        /// under the given field name for the Element to which we apply.
        /// </summary>
        public int ValueInt(string fieldName)
        {
            // If we don't have any entity associated with this storage, return 0.
            LoadElementData();
            // Both a missing entity and an unknown field give 0, so a stored 0 cannot be told
            // apart from no value.
            if (IsEmpty)
            {
                return 0;
            }

            int value = 0;
            try
            {
                value = entity?.ApiEntity?.Get<int>(fieldName) ?? 0;
            }
            catch (ArgumentException)
            {

            }
            return value;
        }


        ///<summary>
        /// Try to Get the string value stored in this ElementStorage
        /// under the given field name for the Element to which we apply.
        /// <return>true when it was able to get the value, false if there was no value at all or field name was wrong.</return>
        ///</summary>
        public bool TryGetValueStr(string fieldName, ref string value)
        {
            // If we don't have any entity associated with this storage, return false
            LoadElementData();
            // value is left unchanged when false is returned.
            if (IsEmpty)
            {
                return false;
            }
            try
            {
                value = entity?.ApiEntity?.Get<string>(fieldName) ?? string.Empty;
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        ///<summary>
        /// Try to Get the int value stored in this ElementStorage
        /// under the given field name for the Element to which we apply.
        /// <return>true when it was able to get the value, false if there was no value at all or field name was wrong.</return>
        ///</summary>
        public bool TryGetValueInt(string fieldName, ref int value)
        {
            // If we don't have any entity associated with this storage, return false.
            LoadElementData();
            if (IsEmpty)
            {
                return false;
            }
            try
            {
                value = entity?.ApiEntity?.Get<int>(fieldName) ?? 0;
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        ///<summary>
        /// Try to Get an IList of byte values stored in this ElementStorage
        /// under the given field name for the Element to which we apply.
        /// <return>true when it was able to get the value, false if there was no value at all or field name was wrong.</return>
        ///</summary>
        public bool TryGetValueByteArray(string fieldName, ref IList<byte> value)
        {
            // If we don't have any entity associated with this storage, return false.
            LoadElementData();
            if (IsEmpty)
            {
                return false;
            }
            try
            {
                // A null list is replaced with an empty list, so true never comes with a null
                // value.
                value = entity?.ApiEntity?.Get<IList<byte>>(fieldName) ?? new List<byte>();
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set a string value into this ElementStorage under the given field name
        /// for the Element to which we apply.
        /// </summary>
        public void SetValue(string fieldName, string val)
        {
            LoadElementData();
            // With no entity yet, a blank one is created in memory only; Save writes it to the
            // element.
            if (IsEmpty)
            {
                InitBlank();
            }

            // A wrong field name or a type mismatch throws ArgumentException, which is silently
            // ignored.
            try
            {
                entity.SetFieldValue(fieldName, val);
            }
            catch (ArgumentException)
            {

            }
        }

        /// <summary>
        /// Set an integer value into this ElementStorage under the given field name
        /// for the Element to which we apply.
        /// </summary>
        public void SetValue(string fieldName, int val)
        {
            LoadElementData();
            if (IsEmpty)
            {
                InitBlank();
            }

            try
            {
                entity.SetFieldValue(fieldName, val);
            }
            catch (ArgumentException)
            {

            }
        }

        /// <summary>
        /// Set a dictionary of values into this ElementStorage under the given field name
        /// for the Element to which we apply.
        /// </summary>
        public void SetDictionary(string fieldName, Dictionary<string, string> dictionary)
        {
            LoadElementData();
            if (IsEmpty)
            {
                InitBlank();
            }

            try
            {
                // The field must be a string-to-string map in the schema, or the call fails
                // silently.
                entity.SetFieldValue<IDictionary<string, string>>(fieldName, dictionary);
            }
            catch (ArgumentException)
            {

            }
        }

        public Dictionary<string, string> GetDictionary(string fieldName)
        {
            // If we don't have any entity associated with this storage, return null.
            LoadElementData();
            if (IsEmpty)
            {
                return null;
            }
            Dictionary<string, string> result = null;
            try
            {
                // The result is cast with as, so any map not returned as a Dictionary comes back
                // null.
                result = entity.ApiEntity.Get<IDictionary<string, string>>(fieldName) as Dictionary<string, string>;
            }
            catch (ArgumentException)
            {

            }
            return result;
        }

        /// <summary>
        /// Gets a dictionary from this ElementStorage.
        /// </summary>
        /// <param name="fieldName">Fild name from which to get the value</param>
        /// <param name="dictionary">The dictionary to get the value to.</param>
        /// <returns>True when got the value successfully, false when there was no value stored at all or field name was wrong.</returns>
        public bool TryGetDictionary(string fieldName, ref Dictionary<string, string> dictionary)
        {
            // If we don't have any entity associated with this storage, return false.
            LoadElementData();
            if (IsEmpty)
            {
                return false;
            }
            try
            {
                // Can return true with a null dictionary when the as cast fails.
                dictionary = entity.ApiEntity.Get<IDictionary<string, string>>(fieldName) as Dictionary<string, string>;
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Init the Entity such that it is empty but ready to receive data.
        /// </summary>
        public void InitBlank()
        {
            // A new entity of this schema holds default field values and is not attached until
            // Save.
            var entity = new Entity(Schema);
            this.entity = StorageEntity.FromEntity(entity);
        }

        /// <summary>
        /// Save this data to the element.
        /// </summary>
        public void Save()
        {
            LoadElementData();
            // An entity that is missing or invalid is not written, so Save does nothing on empty
            // storage.
            if (entity?.ApiEntity?.IsValid() ?? false)
            {
                elem.SetEntity(entity);
            }
        }

        /// <summary>
        /// Save this data to the element and commit the transaction.
        /// </summary>
        public void SaveAndCommit()
        {
            LoadElementData();
            // Opens its own transaction, so it must not be called while another transaction is
            // open on the document.
            using (Transaction t = new Transaction(elem.Document, "Save element data"))
            {
                t.Start();
                Save();
                t.Commit();
            }
        }
        
        /// <summary>
        /// Load the entity of the element if it is not loaded yet.
        /// </summary>
        protected void LoadElementData()
        {
            // If we have already loaded an entity, return it
            if (entity == null)
            {
                // Get the DataStorageElement's entity
                var entity = elem.GetEntity(Schema);
                // GetEntity returns an invalid entity when the element has none, and IsEmpty
                // reports that entity as empty.
                this.entity = StorageEntity.FromEntity(entity);
            }
        }
    }
}
