/*
 * Looks up properties of a service by id, in either its summed properties or its service
 * properties, and reads their values. Both pairs work the same way: the Try…Property method finds
 * the first entry whose Id matches case-insensitively, and the Try…PropertyValue method builds on
 * it and also requires a non-null V before converting. A missing service, a blank id or an empty
 * list all give false with a null or default result.
 */
using System;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;

namespace TORLENIX.QuariLia.Common.Extensions.MEP
{
  public static class ServiceExtensions
  {
    public static bool TryGetSumProperty(this Service service, string propertyId, out McProperty property)
    {
      property = null;
      if (service == null || string.IsNullOrWhiteSpace(propertyId))
      {
        return false;
      }
      if (service.SumProperties.Count == 0)
      {
        return false;
      }

      // Null entries and null ids never match, because the comparison must be exactly true.
      property = service.SumProperties.FirstOrDefault(prop => prop?.Id?.Equals(propertyId, StringComparison.OrdinalIgnoreCase) == true);
      return property != null;
    }
    public static bool TryGetSumPropertyValue<T>(this Service service, string propertyId, out T value)
    {
      value = default;
      // A matched property with a null V still returns false, with value left at default.
      if (!TryGetSumProperty(service, propertyId, out var sumProp) || sumProp?.V == null)
      {
        return false;
      }

      value = sumProp.GetValue<T>();
      return true;
    }
    public static bool TryGetServiceProperty(this Service service, string propertyId, out McProperty property)
    {
      property = null;
      if (service == null || string.IsNullOrWhiteSpace(propertyId))
      {
        return false;
      }
      if (service.ServiceProperties.Count == 0)
      {
        return false;
      }

      // Searches ServiceProperties only; a summed property with the same id is not found here.
      property = service.ServiceProperties.FirstOrDefault(prop => prop?.Id?.Equals(propertyId, StringComparison.OrdinalIgnoreCase) == true);
      return property != null;
    }
    public static bool TryGetServicePropertyValue<T>(this Service service, string propertyId, out T value)
    {
      value = default;
      if (!TryGetServiceProperty(service, propertyId, out var servProp) || servProp?.V == null)
      {
        return false;
      }

      value = servProp.GetValue<T>();
      return true;
    }
  }
}
