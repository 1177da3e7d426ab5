using BelviLix.Authentication.Internal.Extensions;
using BelviLix.Authentication.Models;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Sinks.File;
using System;
using System.IO;

namespace BelviLix.Authentication.Internal.Utils
{
    /// <summary>
    /// A static logger class.
    /// </summary>
    internal class Log
    {
        /// <summary>
        /// The <see cref="Serilog.ILogger"/>.
        /// </summary>
        public static Serilog.ILogger Logger { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Log"/> class.
        /// </summary>
        static Log()
        {
            // Each event is written as a header line with time, level and source type, then the
            // message and any exception on their own lines, then a blank line between entries.
            string outputTemplate = "[{Timestamp:HH:mm:ss} {Level}] {SourceContext}{NewLine}{Message}{NewLine}{Exception}{NewLine}";

            // The file name ends in an underscore because the daily rolling interval inserts the
            // date just before the extension.
            var savePath = Settings.Default.LogFileLocation + "\\log_.txt";
            // Collapses a doubled separator, so a configured location that already ends in a
            // backslash still yields one separator before the file name. A leading double
            // separator (network share path) is kept.
            string loggerConfigPath = savePath.StartsWith("\\\\")
                ? "\\" + savePath.Substring(1).Replace("\\\\", "\\")
                : savePath.Replace("\\\\", "\\");

            // The positional arguments after the template set a file size limit of 1024 * 1024 *
            // 1024 bytes (1 GiB), daily rolling, and the two boolean flags passed as false and
            // true.
            Logger = new LoggerConfiguration()
                .MinimumLevel.Is(Settings.Default.GetSerilogLevel())
                .Enrich.FromLogContext()
                .WriteTo.File(
                    loggerConfigPath,
                    LogEventLevel.Verbose, // will be ignored if a minimum level is defined
                    outputTemplate,
                    null,
                    new Nullable<long>(1024 * 1024 * 1024),
                    null,
                    false,
                    true,
                    null,
                    RollingInterval.Day,
                    false,
                    null,
                    null,
                    null,
                    null)
                .CreateLogger();

            // Runs once, on first use of any Log member, so it marks where each process's output
            // begins in the file.
            Information("* * * *  NEW LOG SESSION  * * * *");
        }

        #region FATAL

        /// <summary>
        /// Log fatal
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        public static void Fatal(Type context, string message)
        {
            WriteContextualLog(LogEventLevel.Fatal, context, message);
        }

        /// <summary>
        /// Log fatal (generic version)
        /// </summary>
        /// <param name="message"></param>
        public static void Fatal<T>(string message)
        {
            WriteContextualLog<T>(LogEventLevel.Fatal, message);
        }

        /// <summary>
        /// Log a fatal exception (generic version)
        /// </summary>
        /// <param name="e"></param>
        public static void Fatal<T>(Exception e)
        {
            WriteContextualLog<T>(LogEventLevel.Fatal, e);
        }

        /// <summary>
        /// Log a fatal exception
        /// </summary>
        /// <param name="context"></param>
        /// <param name="e"></param>
        public static void Fatal(Type context, Exception e)
        {
            WriteContextualLog(LogEventLevel.Fatal, context, e);
        }

        #endregion // FATAL

        #region ERROR

        /// <summary>
        /// Log error (generic version)
        /// </summary>
        /// <param name="message"></param>
        public static void Error<T>(string message)
        {
            WriteContextualLog<T>(LogEventLevel.Error, message);
        }

        /// <summary>
        /// Log an error exception (generic version)
        /// </summary>
        /// <param name="e"></param>
        public static void Error<T>(Exception e)
        {
            WriteContextualLog<T>(LogEventLevel.Error, e);
        }

        /// <summary>
        /// Log an error exception
        /// </summary>
        /// <param name="context"></param>
        /// <param name="e"></param>
        public static void Error(Type context, Exception e)
        {
            WriteContextualLog(LogEventLevel.Error, context, e);
        }

        #endregion // ERROR

        #region WARNING

        /// <summary>
        /// Log warning (generic version)
        /// </summary>
        /// <param name="message"></param>
        public static void Warning<T>(string message)
        {
            WriteContextualLog<T>(LogEventLevel.Warning, message);
        }
        #endregion // WARNING

        #region INFORMATION

        /// <summary>
        /// Log info
        /// </summary>
        /// <param name="message"></param>
        public static void Information(string message)
        {
            WriteLog(LogEventLevel.Information, message);
        }

        /// <summary>
        /// Log an info (generic version)
        /// </summary>
        /// <param name="message"></param>
        public static void Information<T>(string message)
        {
            WriteContextualLog<T>(LogEventLevel.Information, message);
        }

        #endregion // INFO

        #region DEBUG

        /// <summary>
        /// Log a debug message
        /// </summary>
        /// <param name="message"></param>
        public static void Debug(string message)
        {
            WriteLog(LogEventLevel.Debug, message);
        }

        /// <summary>
        /// Log a debug message (generic)
        /// </summary>
        /// <param name="message"></param>
        public static void Debug<T>(string message)
        {
            WriteContextualLog<T>(LogEventLevel.Debug, message);
        }

        #endregion // DEBUG

        #region VERBOSE

        /// <summary>
        /// Log a verbose message (generic version)
        /// </summary>
        /// <param name="message"></param>
        public static void Verbose<T>(string message)
        {
            WriteContextualLog<T>(LogEventLevel.Verbose, message);
        }

        /// <summary>
        /// Log a verbose message
        /// </summary>
        /// <param name="message"></param>
        public static void Verbose(string message)
        {
            WriteLog(LogEventLevel.Verbose, message);
        }
        #endregion // VERBOSE

        #region Write methods

        /// <summary>
        /// Every write helper swallows its own failure and prints it to the console, so a logging
        /// error never propagates into authentication code.
        /// </summary>
        private static void WriteContextualLog<T>(LogEventLevel level, string msg)
        {
            try
            {
                // ForContext sets SourceContext to the type name, which the output template prints
                // in the header line.
                Logger.ForContext<T>().Write(level, msg);
            }
            catch (Exception e)
            {
                // If logging fails, print out the error into the debug output
                Console.WriteLine(e);
            }
        }

        private static void WriteContextualLog<T>(LogEventLevel level, Exception e)
        {
            try
            {
                // The exception overloads always use the same fixed message text; the detail comes
                // from the exception itself.
                Logger.ForContext<T>().Write(level, e, "An exception occurred");
            }
            catch (Exception ex)
            {
                // If logging fails, print out the error into the debug output
                Console.WriteLine(ex);
            }
        }

        private static void WriteContextualLog(LogEventLevel level, Type context, string msg)
        {
            try
            {
                Logger.ForContext(context).Write(level, msg);
            }
            catch (Exception ex)
            {
                // If logging fails, print out the error into the debug output
                Console.WriteLine(ex);
            }
        }

        private static void WriteContextualLog(LogEventLevel level, Type context, Exception e)
        {
            try
            {
                Logger.ForContext(context).Write(level, e, "An exception occurred");
            }
            catch (Exception ex)
            {
                // If logging fails, print out the error into the debug output
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Writes without a SourceContext, so the header line shows no source type.
        /// </summary>
        private static void WriteLog(LogEventLevel level, string msg)
        {
            try
            {
                Logger.Write(level, msg);
            }
            catch (Exception ex)
            {
                // If logging fails, print out the error into the debug output;
                Console.WriteLine(ex);
            }
        }

        #endregion // Write methods
    }
}
