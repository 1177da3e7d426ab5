using System.Reflection;

namespace TORLENIX.RevitConnector.AsmIsolation
{
    /// <summary>
    /// Assembly resolver for isolation.
    /// </summary>
    public interface IAssemblyResolver
    {
        /// <summary>
        /// Try to load assembly.
        /// </summary>
        Assembly TryLoad(string assemblyName);
    }
}
