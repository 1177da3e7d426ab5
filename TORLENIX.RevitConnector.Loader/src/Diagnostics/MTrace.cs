/*
 * Writes timestamped, indented trace lines to one process-wide log file, with all writes and the
 * indent counter going through a single lock. Init opens the file in append mode and only then
 * publishes an MTraceWriter through On, so callers using MTrace.On?. skip tracing entirely until
 * Init succeeds and again after Close. MTraceFunc pairs an opening line with a closing line via
 * using and raises the indent in between, so nested scopes show as nested braces. Each line reads
 * timestamp, tab, indent spaces, then the message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace TORLENIX.RevitConnector.Diagnostics
{
    public class MTrace
    {
        /// <summary>
        /// True between a successful Init and Close; together with sm_OutputFile it makes a second
        /// Init fail instead of reopening the log.
        /// </summary>
        static bool sm_Init = false;
        static StreamWriter? sm_OutputFile = null;
        /// <summary>
        /// Number of leading spaces on the next line; changed only under sm_Lock and clamped at
        /// zero.
        /// </summary>
        static int sm_CurrentIndent = 0;
        static int sm_IndentStep = 2;
        static object sm_Lock = new object();
        static MTraceWriter? sm_Writer = null;
        /// <summary>
        /// One builder reused for every line, which works only because WriteLineInternal always
        /// runs under sm_Lock.
        /// </summary>
        static StringBuilder sm_sbHelper = new StringBuilder();

        public MTrace() { }

        public static int IndentStep
        { 
            get
            {
                lock(sm_Lock)
                {
                    return sm_IndentStep;   
                }
            }
            set
            {
                lock(sm_Lock)
                {
                    sm_IndentStep = value;
                }
            }       
        }

        public static MTraceWriter? On
        {
            get
            {
                // The volatile read lets callers test for tracing without taking the lock; null
                // means no log is open.
                return Volatile.Read(ref sm_Writer);
            }
        }

        public static bool Init(string? fileName)
        {
            if( fileName == null )
                return false;
            if( fileName.Length == 0 )
                return false;

            lock(sm_Lock)
            {
                // Only one log per process: a second Init returns false and leaves the first file
                // in use.
                if( sm_Init || sm_OutputFile != null )
                {
                    return false;
                }
                try
                {
                    // Append mode, so a reused file name adds to the existing log instead of
                    // overwriting it; AutoFlush makes each line reach the file as it is written.
                    sm_OutputFile = new StreamWriter(fileName, true);
                    if( sm_OutputFile == null )
                        return false;
                    sm_OutputFile.AutoFlush = true;
                    // The writer is published only after the file is ready, so an On check never
                    // sees a writer without a file.
                    Volatile.Write(ref sm_Writer, new MTraceWriter());
                    sm_Init = true;
                }
                catch( Exception )
                {
                    // Any failure to open, such as a missing directory or a locked file, leaves
                    // tracing off and reports false.
                    return false;
                }
            }
            return true;
        }

        public static void Close()
        {
            lock(sm_Lock)
            {
                // The writer is cleared before the file is closed so new On?. callers stop tracing
                // first; calls already past that check find sm_OutputFile null and write nothing.
                Volatile.Write(ref sm_Writer, null);
                if( sm_OutputFile != null )
                {
                    sm_OutputFile.Close();
                    sm_OutputFile = null;
                }
                sm_Init = false;
            }
        }

        public static void WriteLine(string? msg)
        {
            if( msg == null )
                return;
            lock(sm_Lock)
            {
                WriteLineInternal(msg);
            }
        }

        public static void WriteLine(string? format, params object?[]? args)
        {
            if( format == null )
                return;
            lock(sm_Lock)
            {
                // string.Format throws when the placeholders do not match args, and that exception
                // reaches the caller.
                WriteLineInternal(string.Format(format, args));
            }
        }

        public class MTraceWriter
        {
            public MTraceWriter() { }

            public void WriteLine(string? msg)
            {
                MTrace.WriteLine(msg);
            }

            public void WriteLine(string? format, params object?[]? args)
            {
                MTrace.WriteLine(format, args);
            }

            public void WriteFuncStart(string? funcName)
            {
                MTrace.WriteFuncStart(funcName);
            }

            public void WriteFuncEnd(string? funcName)
            {
                MTrace.WriteFuncEnd(funcName);
            }

            public MTraceFunc GetTraceFunc(string? funcName)
            {
                return new MTraceFunc(funcName);
            }

            public MTraceFunc GetTraceFunc(MethodBase? method)
            {
                return new MTraceFunc(method);
            }
        }

        public static void WriteFuncStart(string? funcName)
        {
            if( funcName == null )
                return;
            lock(sm_Lock)
            {
                // The indent rises after the opening line and falls before the closing line, so
                // both braces of one scope align; with step 2, lines inside the scope get 2 more
                // spaces.
                WriteLineInternal("{ " + funcName);
                sm_CurrentIndent += sm_IndentStep;
                // Clamped here too because IndentStep can be set to a negative value.
                if( sm_CurrentIndent < 0 )
                    sm_CurrentIndent = 0;
            }
        }

        public static void WriteFuncEnd(string? funcName)
        {
            if( funcName == null )
                return;
            lock(sm_Lock)
            {
                // Clamping keeps an unmatched end from driving the indent below zero.
                sm_CurrentIndent -= sm_IndentStep;
                if( sm_CurrentIndent < 0 )
                    sm_CurrentIndent = 0;
                WriteLineInternal("} " + funcName);
            }
        }

        /// <summary>
        /// Builds the label as reflected type name, a dot, then method name, e.g.
        /// RevitConnectorLoader.OnStartup, with Unknown for any missing part.
        /// </summary>
        public static string GetMethodName(MethodBase? method)
        {
            if( method == null )
                return "Unknown.Unknown";

            string? typeName = null;
            Type? type = method.ReflectedType;
            if( type != null )
                typeName = type.Name;
            string? methodName = method.Name;

            StringBuilder sb = new StringBuilder();
            sb.Append(!string.IsNullOrEmpty(typeName) ? typeName : "Unknown");
            sb.Append(".");
            sb.Append(!string.IsNullOrEmpty(methodName) ? methodName : "Unknown");

            return sb.ToString();
        }

        public static string NeverNull(string? value)
        {
            return (value != null) ? value : "null";
        }

        static void WriteLineInternal(string? msg)
        {
            // Called only under sm_Lock; when no file is open every line, including scope braces,
            // is discarded.
            if( sm_OutputFile == null )
                return;

            sm_sbHelper.Remove(0, sm_sbHelper.Length);
            sm_sbHelper.Append(DateTime.Now.ToString());
            sm_sbHelper.Append("\t");
            if( sm_CurrentIndent > 0 )
                sm_sbHelper.Append(' ', sm_CurrentIndent);
            sm_sbHelper.Append(msg);

            // Write errors are swallowed so that tracing never throws into the code being traced.
            try
            {
                sm_OutputFile.WriteLine(sm_sbHelper.ToString());
            }
            catch( Exception )
            {
            }
        }
    }

    public class MTraceFunc : IDisposable
    {
        /// <summary>
        /// The same label is reused in Dispose so the closing brace names the scope it ends.
        /// </summary>
        string? m_funcName = null;

        public MTraceFunc(string? funcName)
        {
            m_funcName = funcName;
            MTrace.WriteFuncStart(m_funcName);
        }

        public MTraceFunc(MethodBase? method)
        {
            m_funcName = MTrace.GetMethodName(method);
            MTrace.WriteFuncStart(m_funcName);
        }

        /// <summary>
        /// Must run exactly once per instance, normally through using, or the shared indent stays
        /// raised for all later lines.
        /// </summary>
        public void Dispose()
        {
            MTrace.WriteFuncEnd(m_funcName);
        }
    }
}
