/*
 * Supplies the logging settings, loaded once into a static Default. They come from a JSON file
 * beside the calling assembly, or from an embedded resource when the file load fails or yields
 * null.
 */
using BelviLix.Authentication.Factories;
using BelviLix.Authentication.Interfaces;
using System;
using System.Reflection;
using System.IO;
using BelviLix.Authentication.Internal.Utils;

namespace BelviLix.Authentication.Models
{
    public class Settings : ISettings
    {
        #region Fields

        private static string SettingsFile = "BelviLix.Authentication.Settings.json";

        private string _logFileLocation = string.Empty;
        /// <summary>
        /// Per-user fallback folder under local application data, ending in a backslash.
        /// </summary>
        private readonly string _logFileUserLocation = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\BelviLix Group\" + "BelviLix.Authentication\\";

        #endregion



        #region Constructors

        static Settings()
        {
            try
            {
                try
                {
                    // Any exception from the file load is treated as a missing file.
                    Default = SettingsFactory.CreateFromFile<Settings>(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) + "\\" + SettingsFile);
                }
                catch (Exception)
                {
                    // No file can be found, noting done
                    Default = null;
                }

                if (Default == null)
                {
                    //  Load default
                    Default = SettingsFactory.CreateFromResource<Settings>("BelviLix.Authentication.BelviLix.Authentication.Settings.json");
                }

                // This exception is caught by the outer handler, which rethrows it because
                // Default is null.
                if (Default == null)
                    throw new InvalidOperationException("Fatal error! Settings couldn't be found.");
            }
            catch (Exception e)
            {
                // Logging happens only when Default is non-null; when no settings were found
                // the exception is rethrown.
                if (Default != null)
                {
                    Log.Fatal<Settings>(e);
                }
                else
                {
                    throw;
                }
            }

        }
        #endregion



        #region Properties

        public static Settings Default { get; private set; }

        public string LogFileLocation
        {
            get
            {
                // A null or empty value falls back to the per-user folder, so the getter returns a
                // non-empty path.
                if (string.IsNullOrEmpty(_logFileLocation))
                    return _logFileUserLocation;

                return _logFileLocation;
            }
            set
            {
                _logFileLocation = value;
            }
        }

        public int LogLevel { get; set; }

        #endregion
    }
}
