/*
 * Resolves assemblies for one or more entry-point assemblies by reading the dependency manifests
 * beside them through AssemblyDependencyResolver, loading the results into its own context.
 * TryLoad admits only the exact full names of the entry points themselves; everything they
 * reference then arrives through Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace TORLENIX.RevitConnector.AsmIsolation
{
    public class DepsBasedAssemblyResolver : AssemblyResolverBase
    {
        protected List<string> entryPoints;
        protected List<AssemblyDependencyResolver> resolvers;

        public DepsBasedAssemblyResolver(IEnumerable<string> entryPointAssemblies, string? name) : base(name) 
        {
            if( entryPointAssemblies == null )
                throw new ArgumentException("entryPointAssemblies is null");
            if( entryPointAssemblies.Any() == false )
                throw new ArgumentException("entryPointAssemblies is empty");
            if( entryPointAssemblies.Any(s => string.IsNullOrEmpty(s)) )
                throw new ArgumentException("entryPointAssemblies contains null or empty string");

            entryPoints = new List<string>(entryPointAssemblies);
            CreateResolvers();
        }

        public override Assembly? TryLoad(string? assemblyName)
        {
            if( string.IsNullOrEmpty(assemblyName) )
                return null;

            AssemblyName? asmName = null;
            try
            {
                asmName = new AssemblyName(assemblyName);
            }
            catch( Exception )
            {
                asmName = null;
            }
            if( asmName == null )
                return null;

            // Compares the raw requested string with each entry point's full name, read from its
            // file on every call, so a request that differs only in formatting, such as a missing
            // public key token, is declined.
            if( entryPoints.Any(ep => AssemblyLoadContext.GetAssemblyName(ep).FullName == assemblyName) == false )
                return null;

            return LoadFromAssemblyName(asmName);
        }

        protected override Assembly? Load(AssemblyName? assemblyName)
        {
            // Resolvers are tried in entry-point order and the first path found is loaded; when
            // none yields a path the result is null, so the default context is used.
            foreach( AssemblyDependencyResolver resolver in resolvers )
            {
                string? path = resolver.ResolveAssemblyToPath(assemblyName);
                if( path == null )
                    continue;

                Assembly? asm = LoadFromAssemblyPath(path);
                return asm;
            }
            return null;
        }

        protected void CreateResolvers()
        {
            // Builds the resolvers only once, even if called again.
            if( resolvers != null )
                return;

            resolvers = new List<AssemblyDependencyResolver>();
            foreach( string asmFile in entryPoints )
                resolvers.Add(new AssemblyDependencyResolver(asmFile));
        }
    }
}
