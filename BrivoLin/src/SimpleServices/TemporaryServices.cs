using System;
using System.Linq;
using System.Collections.Generic;

namespace BrivoLin.SimpleServices
{
  /// <summary>
  /// Implements object, which can be used to temporarily register services
  /// in some provider. 
  /// </summary>
  public class TemporaryServices : IDisposable
  {
    #region private fields

    /// <summary>
    /// Service provider, in which the services are temporarily registered.
    /// </summary>
    ServiceProvider provider = null;

    /// <summary>
    /// Ids of the temporarily registered services.
    /// </summary>
    ICollection<string> serviceIds = null;

    #endregion  // private fields

    #region public methods

    /// <summary>
    /// Removes the temporarily registered services from the provider.
    /// </summary>
    public void Dispose()
    {
      // Setting the ids to null makes a second Dispose a no-op, so services registered again under
      // the same ids by other code are not removed twice.
      if (serviceIds != null)
      {
        foreach (var id in serviceIds)
        {
          // Removal goes by id only. If another owner registered the same id after this one was
          // removed, its service is removed here as well.
          provider.Remove(id);
        }
        serviceIds = null;
      }
    }

    #endregion  // public methods

    #region ctor and dtor

    /// <summary>
    /// Registers the given service in the provider until Dispose is called.
    /// </summary>
    /// <param name="provider">Provider, in which the service is registered.</param>
    /// <param name="serviceId">Id of the service.</param>
    /// <param name="service">Service instance.</param>
    public TemporaryServices(ServiceProvider provider, string serviceId, IService service)
    {
      if (provider == null)
      {
        throw new ArgumentException("provider is null");
      }

      if (service == null)
      {
        throw new ArgumentException("service is null");
      }
      // Add validates the id and throws on a duplicate. The id list is assigned only after Add
      // succeeds, so a failed registration leaves nothing for Dispose to remove.
      this.provider = provider;
      // Add the service.
      this.provider.Add(serviceId, service);
      serviceIds = new List<string>() { serviceId };
    }

    /// <summary>
    /// Registers the given services in the provider until Dispose is called.
    /// </summary>
    /// <param name="provider">Provider, in which the services are registered.</param>
    /// <param name="services">Services to be registered.</param>
    public TemporaryServices(ServiceProvider provider, IEnumerable<ServiceInfo> services)
    {
      if (provider == null)
      {
        throw new ArgumentException("provider is null");
      }

      this.provider = provider;
      serviceIds = null;
      // A null collection registers nothing, and Dispose then does nothing.
      if (services != null)
      {
        // Add the services.
        this.provider.Add(services);
        // The sequence is enumerated a second time here. A lazily produced sequence must yield the
        // same ids both times, or Dispose removes the wrong services.
        serviceIds = services.Select(s => { return s.Id; }).ToList();
      }
    }

    #endregion  ctor and dtor
  }
}
