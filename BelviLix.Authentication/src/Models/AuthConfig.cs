/*
 * Holds the connection settings and the claim-type names used by the session service. A shared
 * Default instance is loaded once, from a JSON file found beside the calling assembly's location.
 */
using System;
using System.IO;
using System.Reflection;
using BelviLix.Authentication.Factories;
using BelviLix.Authentication.Internal.Utils;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Models
{
    public class AuthConfig : IAuthConfig
    {
        #region Fields 

        private static string ConfigFileDefault = "BelviLix.Authentication.Config.Default.json";

        #endregion


        
        #region Constructors

        static AuthConfig()
        {
            // The path is the calling assembly's directory and the fixed file name.
            string configPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), ConfigFileDefault);

            try
            {   
                Default = AuthConfigFactory.CreateFromFile<AuthConfig>(configPath);
            }
            catch (System.Exception ex)
            {
                // Any failure to load leaves Default null, and only a warning is logged.
                Log.Warning<AuthConfig>("Default configuration file (" + configPath + ") couldn't be loaded: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        #endregion



        #region Properties
        
        public static AuthConfig Default { get; private set; }

        /// <summary>
        /// The session timer reads its check interval and refresh threshold from here.
        /// </summary>
        public AuthConnection       AuthConnection   { get; set; }
        public UserClaimTypes       UserClaimTypes   { get; set; }

        #endregion
    }
}
