using System.Collections.Generic;

namespace BrivoLin.SimpleServices
{
  /// <summary>
  /// Untyped service run with a context object.
  /// </summary>
  public interface IService
  {
    bool CanExecute(object context);
    object Execute(object context);
  }

  /// <summary>
  /// Registry of services by id (not System.IServiceProvider).
  /// </summary>
  public interface IServiceProvider
  {
    void Add(string id, IService service);
    void Add(ServiceInfo service);
    void Add(IEnumerable<ServiceInfo> services);
    void Remove(string id);
    bool Contains(string id);
    void Clear();
    IService GetService(string id);
  }
}
