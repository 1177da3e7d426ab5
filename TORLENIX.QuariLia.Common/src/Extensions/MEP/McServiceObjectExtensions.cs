/*
 * Reads unit properties of a service object by id and uses the "D_mm" value to tell round objects
 * from rectangular ones. The lookups match ids case-insensitively, take the first match, and
 * return false rather than throwing when the object, id or value is absent. IsBox and IsCylinder
 * give opposite answers for any non-null object, and both return false for null.
 */
using System;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;

namespace TORLENIX.QuariLia.Common.Extensions.MEP
{
  public static class McServiceObjectExtensions
  {
    public static bool TryGetUnitProp(this McServiceObject serviceObject, string propertyId, out McProperty property)
    {
      property = null;
      if (serviceObject == null || string.IsNullOrWhiteSpace(propertyId))
      {
        return false;
      }
      if (serviceObject.UnitProps.Count == 0)
      {
        return false;
      }

      // Null entries and entries with a null Id are skipped by the comparison, which matches only
      // on true.
      property = serviceObject.UnitProps.FirstOrDefault(prop => prop?.Id?.Equals(propertyId, StringComparison.OrdinalIgnoreCase) == true);
      return property != null;
    }
    public static bool TryGetUnitPropValue<T>(this McServiceObject serviceObject, string propertyId, out T value)
    {
      value = default;
      // A property that exists but has a null V counts as not found, so callers never get a
      // default that looks like a real value.
      if (!TryGetUnitProp(serviceObject, propertyId, out var unitProp) || unitProp?.V == null)
      {
        return false;
      }

      value = unitProp.GetValue<T>();
      return true;
    }
    public static bool IsBox(this McServiceObject serviceObject)
    {
      if (serviceObject == null)
      {
        return false;
      }

      // Just say it's a box if it's missing
      return !TryGetUnitPropValue<double>(serviceObject, "D_mm", out var diameter) || diameter <= 0.0;
    }
    public static bool IsCylinder(this McServiceObject serviceObject)
    {
      if (serviceObject == null)
      {
        return false;
      }

      return TryGetUnitPropValue<double>(serviceObject, "D_mm", out var diameter) && diameter > 0.0;
    }
  }
}
