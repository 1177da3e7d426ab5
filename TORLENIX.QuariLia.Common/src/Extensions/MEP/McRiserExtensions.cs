/*
 * Flattens a riser's services into one list, turning each position that has a sub-id into a
 * service of its own. The sub-id is appended to the service id so each entry gets a distinct
 * identifier.
 */
using System;
using System.Collections.Generic;
using TORLENIX.QuariLia.ApiClient.Model.MEP;

namespace TORLENIX.QuariLia.Common.Extensions.MEP
{
  public static class McRiserExtensions
  {
    public static List<Service> GetServicesAsList(this McRiser riser)
    {
      if (riser == null)
      {
        throw new ArgumentNullException(nameof(riser));
      }
      var outList = new List<Service>();
      // A riser with no services yields an empty list rather than null.
      if (riser.Services == null || riser.Services.Count == 0)
      {
        return outList;
      }

      foreach (var service in riser.Services)
      {
        // if there's no splits, toss in the global one
        if (service.PositionArray == null || service.PositionArray.Count == 0)
        {
          // A copy carries the sub-id, so the riser's own service keeps its id.
          outList.Add(string.IsNullOrEmpty(service.Position?.SubId) ? service : new Service
          {
            ServiceId = service.ServiceId + service.Position.SubId,
            HostUnitId = service.HostUnitId,
            SizeSeriesId = service.SizeSeriesId,
            SizeId = service.SizeId,
            InsulationSeriesId = service.InsulationSeriesId,
            Size = service.Size,
            Position = service.Position,
            PositionArray = service.PositionArray,
            SumProperties = service.SumProperties,
            ServiceProperties = service.ServiceProperties,
            ServiceProps = service.ServiceProps,
            SumProp = service.SumProp
          });
          continue;
        }
        // split into multiple services
        foreach (var pos in service.PositionArray)
        {
          // Positions without a sub-id produce no entry, so a service whose positions all lack one
          // adds nothing to the result.
          if (string.IsNullOrEmpty(pos.SubId))
          {
            continue;
          }
          // Copies the parent's sizing and property references, swapping in this position; for
          // example, service "S1" with sub-ids "a" and "b" yields "S1a" and "S1b".
          var splitService = new Service
          {
            ServiceId = service.ServiceId + pos.SubId,
            SumProperties = service.SumProperties,
            ServiceProperties = service.ServiceProperties,
            SizeSeriesId = service.SizeSeriesId,
            SizeId = service.SizeId,
            Size = service.Size,
            InsulationSeriesId = service.InsulationSeriesId,
            Position = pos
          };
          outList.Add(splitService);
        }
      }
      return outList;
    }
  }
}
