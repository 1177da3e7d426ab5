/*
 * Acts as the Revit external application. Its constructor optionally opens a trace log and
 * installs an assembly-resolve handler that serves DLLs from the folder one level above this
 * assembly's own folder. Only afterwards does OnStartup create the main connector object and
 * forward to it. Because the handler is registered when this object is constructed, any assembly
 * this loader later asks for that normal probing misses goes through the isolator and its
 * file-list resolver. OnShutdown forwards to the same object, so both calls share the
 * revitConnector field and are expected in startup-then-shutdown order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using TORLENIX.RevitConnector.AsmIsolation;
using TORLENIX.RevitConnector.Diagnostics;

namespace TORLENIX.RevitConnector
{
    public class RevitConnectorLoader : IExternalApplication
    {
        /// <summary>
        /// Set once by OnStartup; null means startup never created the main object, which
        /// OnShutdown treats as nothing to stop.
        /// </summary>
        private RevitConnector revitConnector;
        /// <summary>
        /// Holds the isolator whose AssemblyResolve subscription, made in InitIsolator, serves
        /// references this loader cannot otherwise find.
        /// </summary>
        private RevitConnectorAssemblyIsolator asmIsolator = null;
        /// <summary>
        /// Relative path below the local application data folder; TraceControl combines it with
        /// that folder both for the enable-flag check and for the log file itself.
        /// </summary>
        private static readonly string traceSubDir = "BelviLix Group\\BelviLix TORLENIX Revit Connector\\r2027\\Tracelogs";

        public RevitConnectorLoader()
        {
            // Tracing is set up first so that MTrace.On is already non-null, when enabled, for the
            // trace scopes of this constructor and of the isolator it creates.
            InitTracing();
            using( MTrace.On?.GetTraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                try
                {
                    MTrace.On?.WriteLine("Initializing isolator...");
                    InitIsolator();
                }
                catch(Exception ex)
                {
                    MTrace.On?.WriteLine("Exception " + ex.ToString());
                    // Rethrown after logging, so construction fails rather than leaving an object
                    // with no resolve handler.
                    throw;
                }
                MTrace.On?.WriteLine("Complete");
            }
        }

        public virtual Result OnStartup(UIControlledApplication uiApp)
        {
            using( MTrace.On?.GetTraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                // A second call is refused rather than replacing the connector that is already
                // running.
                if( revitConnector != null )
                {
                    MTrace.On?.WriteLine("Error: More than one call to IExternalApplication.OnStartup");
                    throw new InvalidOperationException("More than one call to IExternalApplication.OnStartup");
                }

                MTrace.On?.WriteLine("Creating main app object...");
                revitConnector = new RevitConnector();

                // Set before the main object's OnStartup runs, so it is available during startup.
                revitConnector.Loader = Assembly.GetExecutingAssembly();

                MTrace.On?.WriteLine("Calling main app OnStartup...");
                Result res = revitConnector.OnStartup(uiApp);
                MTrace.On?.WriteLine($"Complete ({res})");
                return res;
            }
        }

        public virtual Result OnShutdown(UIControlledApplication uiApp)
        {
            using( MTrace.On?.GetTraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                // Shutdown with no main object, for example when OnStartup never ran, reports
                // success with nothing to stop.
                if( revitConnector == null )
                {
                    MTrace.On?.WriteLine("No main app object");
                    return Result.Succeeded;
                }

                MTrace.On?.WriteLine("Calling main app OnShutdown...");
                Result res = revitConnector.OnShutdown(uiApp);
                MTrace.On?.WriteLine($"Complete ({res})");
                return res;
            }
        }

        private void InitTracing()
        {
            // Logging is opt-in: with no enable file, MTrace.Init is never called and every
            // MTrace.On?. call in the process does nothing.
            if( !IsTracingEnabled() )
                return;
            
            string fileName = TraceControl.GetTraceFileName(traceSubDir, "revitconnectorloader");
            MTrace.Init(fileName);
        }

        private bool IsTracingEnabled()
        {
            // Passes false so that merely checking the flag never creates the trace directory.
            string traceDir = TraceControl.GetTraceDirName(traceSubDir, false);
            if( string.IsNullOrEmpty(traceDir) )
                return false;

            // The flag is only the existence of this file inside the trace directory; its contents
            // are not read.
            string traceEnabledFilePath = Path.Combine(traceDir, "revitconnectorloader.trace_enable");

            // File-system errors count as disabled, so checking the flag cannot stop the loader
            // from constructing.
            try
            {
                if( !File.Exists(traceEnabledFilePath) )
                    return false;
            }
            catch( Exception )
            {
                return false;
            }

            return true;
        }

        private void InitIsolator()
        {
            using( MTrace.On?.GetTraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                asmIsolator = new RevitConnectorAssemblyIsolator();

                // A single resolver is installed, built from the DLL list GetAssemblies reads from
                // disk now, so DLLs added to the folder later are not seen.
                asmIsolator.Init([new RevitConnectorAssemblyResolver(GetAssemblies())]);
                MTrace.On?.WriteLine("Complete");
            }
        }

        private ICollection<AssemblyFile> GetAssemblies()
        {
            using( MTrace.On?.GetTraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                // Two GetDirectoryName calls step from the loader DLL's path to its folder and
                // then to that folder's parent, e.g. a DLL at X\Loader\L.dll yields X.
                string location = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                MTrace.On?.WriteLine("Location: " + location);

                List<AssemblyFile> assemblies = null;
                try
                {
                    // Only the top level is scanned; files whose assembly name cannot be read,
                    // such as native DLLs, come back null from FromFile and are dropped.
                    assemblies = [.. Directory.GetFiles(location, "*.dll", SearchOption.TopDirectoryOnly).Select(file => AssemblyFile.FromFile(file))
                                                                                                          .Where(file => file != null)];
                }
                catch( Exception ex )
                {
                    MTrace.On?.WriteLine("Exception: " + ex.ToString());
                    // An unreadable folder leaves an empty list, so the resolver is still created
                    // but never finds anything.
                    assemblies = [];
                }

                MTrace.On?.WriteLine($"Assemblies: {assemblies.Count}");
                foreach( AssemblyFile file in assemblies )
                    MTrace.On?.WriteLine(file.FullName + " / " + file.File);

                MTrace.On?.WriteLine("Complete");
                return assemblies;
            }
        }
    }
}
