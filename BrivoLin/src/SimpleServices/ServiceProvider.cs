using System;
using System.Collections.Generic;


namespace BrivoLin.SimpleServices
{
  /// <summary>
  /// Defines class which can provide services.
  /// </summary>
  public class ServiceProvider : IServiceProvider
  {
    #region private fields

    /// <summary>
    /// Default service provider instance.
    /// </summary>
    static ServiceProvider defaultProvider = null;

    /// <summary>
    /// Dictionary with registered services.
    /// </summary>
    Dictionary<string, ServiceInfo> services = new Dictionary<string, ServiceInfo>();

    #endregion  // private fields

    #region public properties

    /// <summary>
    /// Gets default ServiceProvider instance.
    /// </summary>
    public static ServiceProvider Default
    {
      // The instance is created on first read, so code that never touches Default never allocates
      // it. The check and the assignment are not locked, so the lazy creation carries no guarantee
      // across threads.
      get
      {
        // If provider is not created yet, create it.
        if (defaultProvider == null)
        {
          defaultProvider = new ServiceProvider();
        }

        return defaultProvider;
      }
    }

    #endregion  // public properties

    #region ctor

    /// <summary>
    /// Default constructor.
    /// </summary>
    public ServiceProvider()
    { }

    /// <summary>
    /// Initializes collection with given services.
    /// </summary>
    /// <param name="services">Services to be initially added.</param>
    public ServiceProvider(IEnumerable<ServiceInfo> services)
    {
      // Ids are checked one at a time as they are added. A null id or a duplicate id throws
      // partway through, and the entries added before it stay registered.
      Add(services);
    }

    #endregion // ctor

    #region interface IServiceProvider

    /// <summary>
    /// Adds service with defined id.
    /// </summary>
    /// <param name="id">Service identifier.</param>
    /// <param name="service">Service.</param>
    public void Add(string id, IService service)
    {
      // Ids are keys in an ordinal dictionary. "a" and "A" are therefore different services, and
      // an empty id is rejected here rather than stored.
      if (string.IsNullOrEmpty(id))
      {
        throw new ArgumentException("id is null or empty");
      }

      if (service == null)
      {
        throw new ArgumentException("service is null");
      }

      // A duplicate id throws instead of replacing the registered service, so re-registering an id
      // requires Remove first.
      if (Contains(id))
      {
        throw new InvalidOperationException("The collection already contains the service with this id (" + id + ")");
      }
      // Add service.
      services.Add(id, new ServiceInfo(id, service));
    }

    /// <summary>
    /// Adds service described by the given service info.
    /// </summary>
    /// <param name="service">Service info holding the id and the service.</param>
    public void Add(ServiceInfo service)
    {
      if (service == null)
      {
        throw new ArgumentException("service is null");
      }

      if (string.IsNullOrEmpty(service.Id))
      {
        throw new ArgumentException("Service id is null or empty");
      }

      // The ServiceInfo is stored as given, without a copy. Its null Service is not checked here,
      // unlike in Add(string, IService); GetService then returns null for that id.
      if (Contains(service.Id))
      {
        throw new InvalidOperationException("The collection already contains the service with this id (" + service.Id + ")");
      }
      // Add service.
      services.Add(service.Id, service);
    }

    /// <summary>
    /// Adds services with defined ids.
    /// </summary>
    /// <param name="services">Services to be added.</param>
    public void Add(IEnumerable<ServiceInfo> services)
    {
      if (services == null)
      {
        throw new ArgumentException("services is null");
      }

      foreach (var service in services)
      {
        Add(service);
      }
    }


    /// <summary>
    /// Removes service with given id.
    /// </summary>
    /// <param name="id">Id of the service to be removed.</param>
    public void Remove(string id)
    {
      // Removing an id that is not registered does nothing. A null id throws from the dictionary.
      services.Remove(id);
    }

    /// <summary>
    /// Indicates, whether the service with given id is registered with provider.
    /// </summary>
    /// <param name="id">Id of the service.</param>
    /// <returns><c>true</c>, if service with given id is present, <c>false</c> otherwise.</returns>
    public bool Contains(string id)
    {
      return services.ContainsKey(id);
    }

    /// <summary>
    /// Removes all services from the provider.
    /// </summary>
    public void Clear()
    {
      services.Clear();
    }

    /// <summary>
    /// Gets service with given id. When the service doesn't exist, null is returned.
    /// </summary>
    /// <param name="id">Id of the service, which should be get.</param>
    /// <returns>Service with given Id or null.</returns>
    public IService GetService(string id)
    {
      // An unknown id returns null instead of throwing. A null id still throws
      // ArgumentNullException from the dictionary lookup.
      ServiceInfo service = null;
      // Try to get the service.
      if (!services.TryGetValue(id, out service))
      {
        service = null;
      }
      return (service != null) ? service.Service : null;
    }

    #endregion  // interface IServiceProvider

  }
}
