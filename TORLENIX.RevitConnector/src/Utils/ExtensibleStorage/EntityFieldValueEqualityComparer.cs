/*
 * Decides whether two values of one extensible-storage field are equal, with the comparison chosen
 * by the field's container type. Simple values use their own Equals, arrays are compared element
 * by element in order, and maps are compared key by key. Only string-to-string maps are supported,
 * and other map or container types raise InvalidOperationException. Hashing is not supported, so
 * the comparer serves direct equality checks only.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace TORLENIX.RevitConnector.Utils.ExtensibleStorage;

public class EntityFieldValueEqualityComparer : IEqualityComparer
{
    Field field;

    public EntityFieldValueEqualityComparer(Field field)
    {
        this.field = field;
    }

    public new virtual bool Equals(object value1, object value2)
    {
        switch (field.ContainerType)
        {
            case ContainerType.Simple:
                return SimpleValuesEqual(value1, value2);
            case ContainerType.Array:
                return ArrayValuesEqual(value1, value2);
            case ContainerType.Map:
                return MapValuesEqual(value1, value2);
            default:
                throw new System.InvalidOperationException(string.Format(
                    "Field container type \"{0}\" not supported", field.ContainerType));
        }
    }

    public virtual int GetHashCode(object entity)
    {
        throw new System.NotSupportedException();
    }

    bool SimpleValuesEqual(object val1, object val2)
    {
        // A null on either side counts as unequal, even when both are null.
        if (val1 == null || val2 == null)
            return false;

        return val1.Equals(val2);
    }

    bool ArrayValuesEqual(dynamic list1, dynamic list2)
    {
        // Different lengths exit early: 3 versus 4 elements returns false without comparing any
        // item.
        if (list1?.Count != list2?.Count)
            return false;

        return Enumerable.SequenceEqual(list1, list2);
    }

    bool MapValuesEqual(dynamic dict1, dynamic dict2)
    {
        if (dict1 == null || dict2 == null)
            return false;
        else if (dict1?.Count != dict2?.Count)
            return false;

        // The statically typed variables make the call below bind to the string-map overload
        // rather than back into this one.
        if (dict1 is IDictionary<string, string> stringMap1)
        {
            var stringMap2 = (IDictionary<string, string>)dict2;
            return MapValuesEqual(stringMap1, stringMap2);
        }
        else
        {
            throw new System.InvalidOperationException("Suport for this dictionary type not implemented.");
        }
    }

    bool MapValuesEqual(IDictionary<string, string> dict1, IDictionary<string, string> dict2)
    {
        if (dict1 == null || dict2 == null)
            return false;

        // Counts already match, so checking each key of the first map against the second is
        // enough. For example, {a:1,b:2} versus {a:1,b:3} fails at b.
        foreach (var keyValuePair in dict1)
        {
            if (keyValuePair.Key == null)
                continue;

            if (!dict2.TryGetValue(keyValuePair.Key, out string val2))
                return false;

            if (!string.Equals(keyValuePair.Value, val2))
                return false;
        }

        return true;
    }
}
