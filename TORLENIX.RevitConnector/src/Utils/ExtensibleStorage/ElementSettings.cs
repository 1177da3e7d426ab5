/*
 * Keeps a string-to-string settings map for an element in the "values" map field of its extensible
 * storage entity. The constructor loads the map once. GetValue, SetValue and ClearValue change
 * only the in-memory copy, and nothing reaches the element until SaveSettings writes the map into
 * the entity and saves it.
 */
using System.Collections;
using System.Collections.Generic;

using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage
{
    public class ElementSettings : ElementStorage
    {
        Dictionary<string, string> values;

        public ElementSettings(Element elem, Schema schema)
            : base(elem, schema)
        {
            values = new Dictionary<string, string>();
            // A virtual call from the constructor, so a subclass override runs before that
            // subclass's own constructor body.
            ReadData();
        }

        public IDictionary<string, string> Values { get => values; }

        public void SaveSettings()
        {
            WriteData();
            // Save sets the entity on the element without opening a transaction, so the caller
            // must have one open.
            Save();
        }

        public string GetValue(string name)
        {
            if (name == null)
            {
                name = string.Empty;
            }

            // Missing keys and null stored values both read back as the empty string.
            if (!values.TryGetValue(name, out var value) || value == null)
            {
                return string.Empty;
            }

            return value;
        }

        public void SetValue(string name, string value)
        {
            if (name == null)
            {
                name = string.Empty;
            }

            if (value == null)
            {
                value = string.Empty;
            }

            values[name] = value;
        }

        public void ClearValue(string name)
        {
            if (name == null)
            {
                name = string.Empty;
            }

            values.Remove(name);
        }

        protected virtual void ReadData()
        {
            values.Clear();
            var valuesFromStorage = GetDictionary("values");
            // Null when the element has no valid entity or the field cannot be read, leaving the
            // map empty.
            if (valuesFromStorage != null)
            {
                foreach (var pair in valuesFromStorage)
                {
                    values.Add(pair.Key, pair.Value);
                }
            }
        }

        protected virtual void WriteData()
        {
            SetDictionary("values", values);
        }
    }
}
