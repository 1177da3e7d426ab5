/*
 * Hooks AppDomain.AssemblyResolve, the event raised when the runtime cannot find an assembly, and
 * answers it by asking a list of resolvers in order. Init must be called once to subscribe, and
 * Close undoes it; between the two, every failed load in the process reaches OnAssemblyResolve.
 * Subclasses decide through RecognizeRequester which requesting assemblies are served. All others
 * are declined with null, so other handlers or the normal load failure proceed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TORLENIX.RevitConnector.AsmIsolation
{
    public abstract class AssemblyIsolator
    {
        protected bool initialized = false;
        /// <summary>
        /// Copied from the argument to Init, so later changes to the caller's collection have no
        /// effect.
        /// </summary>
        protected List<IAssemblyResolver>? resolvers = null;

        public AssemblyIsolator()
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                initialized = false;
                resolvers = null;
            }
        }

        public void Init(IEnumerable<IAssemblyResolver>? resolvers)
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                // A second Init is refused so the handler is never subscribed twice.
                if( initialized )
                {
                    Trace("Object is already initialized");
                    throw new InvalidOperationException("Object is already initialized");
                }
                if( resolvers != null && resolvers.Any(r => r == null) )
                {
                    Trace("Null object in resolvers");
                    throw new ArgumentException("Null object in resolvers");
                }

                // A null list is allowed; the handler is still subscribed but declines every
                // request.
                if( resolvers == null )
                    this.resolvers = null;
                else
                    this.resolvers = new List<IAssemblyResolver>(resolvers);

                Trace($"Resolvers: {this.resolvers?.Count}");

                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(HandleAssemblyResolve);
                initialized = true;
                Trace("Complete");
            }
        }

        public void Close()
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                if( !initialized )
                {
                    Trace("Not initialized");
                    return;
                }

                // Removing a freshly created delegate works because delegates compare equal when
                // target and method match, so the one added in Init is removed.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(HandleAssemblyResolve);
                resolvers = null;
                initialized = false;
                Trace("Complete");
            }
        }

        /// <summary>
        /// Compares after expanding both to absolute paths, ignoring case; a path that cannot be
        /// expanded gives false, while an empty one throws.
        /// </summary>
        public static bool AreSamePaths(string path1, string path2)
        {
            if( string.IsNullOrEmpty(path1) )
                throw new ArgumentException("path1 is null or empty");
            if( string.IsNullOrEmpty(path2) )
                throw new ArgumentException("path2 is null or empty");

            try
            {
                string fullPath1 = Path.GetFullPath(path1);
                string fullPath2 = Path.GetFullPath(path2);
                return string.Compare(fullPath1, fullPath2, StringComparison.OrdinalIgnoreCase) == 0;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null instead of throwing for empty or malformed display names.
        /// </summary>
        public static AssemblyName? GetAssemblyName(string? asmName)
        {
            if( string.IsNullOrEmpty(asmName) )
                return null;

            AssemblyName? asmNameObj = null;
            try
            {
                asmNameObj = new AssemblyName(asmName);
            }
            catch( Exception )
            {
                asmNameObj = null;
            }

            return asmNameObj;
        }

        virtual protected Assembly? OnAssemblyResolve(Object? sender, ResolveEventArgs? args)
        {
            using( TraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                if( resolvers == null || !resolvers.Any() )
                {
                    Trace("No resolvers");
                    return null;
                }

                string? asmName = args?.Name;
                if( string.IsNullOrEmpty(asmName) )
                {
                    Trace("Assembly name is null or empty");
                    return null;
                }

                Trace("Assembly: (" + asmName + ")");

                // Requests with no known requesting assembly are declined, since
                // RecognizeRequester needs one.
                Assembly? asmRequester = args?.RequestingAssembly;
                if( asmRequester == null )
                {
                    Trace("Requester is null");
                    return null;
                }

                Trace($"Requester: ({asmRequester.FullName}) / ({asmRequester.Location})");

                if( !RecognizeRequester(asmRequester, asmName) )
                {
                    Trace("Requester not recognized");
                    return null;
                }

                Trace("Checking resolvers...");
                // The first non-null result wins, so resolver order sets priority.
                foreach( IAssemblyResolver resolver in resolvers )
                {
                    Assembly? asm = resolver.TryLoad(asmName);
                    if( asm != null )
                    {
                        Trace($"Assembly resolved: ({asm.FullName}) / ({asm.Location})");
                        return asm;
                    }
                }

                Trace("Assembly not resolved");
                return null;
            }
        }

        protected abstract bool RecognizeRequester(Assembly asmRequester, string asmRequested);

        virtual protected void Trace(string? message) { }
        virtual protected IDisposable? TraceFunc(MethodBase? func) { return null; }

        /// <summary>
        /// One method serves both subscribe and unsubscribe, so the two delegates match.
        /// </summary>
        protected Assembly? HandleAssemblyResolve(Object? sender, ResolveEventArgs? args)
        {
            return OnAssemblyResolve(sender, args);
        }
    }
}
