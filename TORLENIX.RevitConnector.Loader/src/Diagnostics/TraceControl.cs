/*
 * Maps a relative folder name to a directory under the user's local application data folder and
 * builds a per-run trace file name inside it.
 */
using System;
using System.IO;

namespace TORLENIX.RevitConnector.Diagnostics
{
    public static class TraceControl
    {
        /// <summary>
        /// Builds prefix_YYYY-MM-DD_hh-mm-ss.txt from local time, using trace as the prefix when
        /// none is given; two runs in the same second get the same name, which MTrace then appends
        /// to.
        /// </summary>
        public static string? GetTraceFileName(string? appDataDir, string? traceFilePrefix)
        {
            if( string.IsNullOrEmpty(traceFilePrefix) )
                traceFilePrefix = "trace";
            string? traceDir = GetTraceDirName(appDataDir, true);
            if( string.IsNullOrEmpty(traceDir) )
                return null;
            DateTime now = DateTime.Now;
            string? traceFileName = string.Format("{0}_{1}-{2}-{3}_{4}-{5}-{6}.txt", 
                                        [ 
                                            traceFilePrefix, 
                                            now.Year.ToString("D4"), now.Month.ToString("D2"), now.Day.ToString("D2"), 
                                            now.Hour.ToString("D2"), now.Minute.ToString("D2"), now.Second.ToString("D2") 
                                        ]);
            return Path.Combine(traceDir, traceFileName);
        }

        /// <summary>
        /// An empty appDataDir throws rather than resolving to the application data root itself.
        /// </summary>
        public static string? GetTraceDirName(string? appDataDir, bool ensureDirExists)
        {
            if( string.IsNullOrEmpty(appDataDir) )
                throw new ArgumentException("appDataDir is null or empty");

            string? mc3ProgramData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appDataDir);
            if( ensureDirExists )
            {
                if( !Directory.Exists(mc3ProgramData) )
                {
                    // Creation errors are ignored; a directory that still does not exist later
                    // shows up as a failed MTrace.Init, which just leaves tracing off.
                    try
                    {
                        Directory.CreateDirectory(mc3ProgramData);
                    }
                    catch( Exception )
                    {
                    }
                }
            }
            return mc3ProgramData;
        }
    }
}
