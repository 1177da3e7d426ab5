/*
 * Specializes the file-list resolver with a fixed load-context name and sends its trace output to
 * MTrace, whose scopes write nothing until a log file is open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TORLENIX.RevitConnector.AsmIsolation;
using TORLENIX.RevitConnector.Diagnostics;

namespace TORLENIX.RevitConnector
{
    internal class RevitConnectorAssemblyResolver : FileListBasedAssemblyResolver
    {
        public RevitConnectorAssemblyResolver(IEnumerable<AssemblyFile> asmFiles) : base(asmFiles, "RevitConnector_AsmLoadCtx") { }

        protected override void Trace(string message)
        {
            MTrace.On?.WriteLine(message);
        }

        protected override IDisposable? TraceFunc(MethodBase? func)
        {
            return new MTraceFunc(func);
        }
    }
}
