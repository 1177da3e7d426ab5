/*
 * Limits the generic isolator to requests made by this loader assembly and routes its trace output
 * into MTrace.
 */
using System;
using System.Reflection;
using TORLENIX.RevitConnector.AsmIsolation;
using TORLENIX.RevitConnector.Diagnostics;

namespace TORLENIX.RevitConnector
{
    internal class RevitConnectorAssemblyIsolator : AssemblyIsolator
    {
        public RevitConnectorAssemblyIsolator() 
        { 
            using( MTrace.On?.GetTraceFunc(MethodInfo.GetCurrentMethod()) )
            {
            }
        }

        /// <summary>
        /// Only this loader assembly is recognized as requester, so missing references from any
        /// other assembly are left to other handlers; the parsed name is used only to log a parse
        /// failure.
        /// </summary>
        protected override bool RecognizeRequester(Assembly asmRequester, string asmRequested)
        {
            using( MTrace.On?.GetTraceFunc(MethodInfo.GetCurrentMethod()) )
            {
                MTrace.On?.WriteLine($"Requester: ({asmRequester.FullName}) / ({asmRequester.Location})");
                MTrace.On?.WriteLine("Requested: " + asmRequested);
                if( asmRequester.Equals(Assembly.GetExecutingAssembly()) )
                {
                    MTrace.On?.WriteLine("Recognized (loader)");
                    return true;
                }

                AssemblyName? asmRequestedName = GetAssemblyName(asmRequested);
                if( asmRequestedName == null )
                    MTrace.On?.WriteLine("Cannot get requested assembly name");

                MTrace.On?.WriteLine("Not recognized");
                return false;
            }
        }

        protected override void Trace(string message)
        {
            MTrace.On?.WriteLine(message);
        }

        protected override IDisposable? TraceFunc(MethodBase? func)
        {
            // Returns a scope object even when tracing is off; with no open log file it writes
            // nothing, while still adjusting MTrace's shared indent in balanced pairs.
            return new MTraceFunc(func);
        }
    }
}
