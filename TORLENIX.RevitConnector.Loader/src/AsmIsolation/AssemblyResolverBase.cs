/*
 * Makes each resolver its own named, non-collectible AssemblyLoadContext, so the assemblies it
 * loads stay loaded and separate from the default context, and gives subclasses a TryLoad entry
 * point plus no-op trace hooks.
 */
using System;
using System.Reflection;
using System.Runtime.Loader;

namespace TORLENIX.RevitConnector.AsmIsolation
{
    public abstract class AssemblyResolverBase : AssemblyLoadContext, IAssemblyResolver
    {
        public AssemblyResolverBase() : base() { }
        public AssemblyResolverBase(string? name) : base(name, false) { }

        public abstract Assembly? TryLoad(string? assemblyName);
        virtual protected void OnAssemblyLoaded(Assembly assembly) { }

        virtual protected void Trace(string? message) { }
        virtual protected IDisposable? TraceFunc(MethodBase? func) { return null; }
    }
}
