using System.Reflection;

namespace TORLENIX.RevitConnector.AsmIsolation;

/// <summary>
/// Resolves managed assemblies for the isolated TORLENIX add-in.
/// </summary>
public interface IAssemblyResolver
{
    /// <summary>
    /// Attempts to load an assembly by name.
    /// Returns null if the assembly cannot be resolved.
    /// </summary>
    Assembly? TryLoad(string assemblyName);
}
