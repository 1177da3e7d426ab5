/*
 * Holds one process-wide ConfigManager that asks the server for the sign-in and TORLENIX API
 * addresses and for the signed-in user's enabled applications. Initialize must run before any
 * fetch, because it stores the server base address and the Base64 platform segment that both
 * requests use. Each public fetch blocks the caller, either by polling a cancel callback until a
 * continuation reports the task's result or through AsyncHelpers.RunSync. The private async
 * methods send the GET requests through AsyncHttpRestClient and store what comes back, and
 * IsFetched and the allowance checks then read it.
 */
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Formatting = Newtonsoft.Json.Formatting;

namespace TORLENIX.QuariLia.Common.Configuration
{
    /// <summary>
    /// Manages configuration settings and user information for the application.
    /// This class implements the singleton pattern to ensure only one instance exists.
    /// </summary>
    public class ConfigManager
    {
        private static ConfigManager instance;
        /// <summary>
        /// Request timeout in milliseconds, passed on to AsyncHttpRestClient; 30000 gives 30
        /// seconds.
        /// </summary>
        private int _timeOut;
        // configuration Url
        private string _configUrl;
        /// <summary>
        /// Base64 of the UTF-8 JSON platform details, built by Initialize and used as the last path
        /// segment of both the configuration and the user requests.
        /// </summary>
        private string _platformInfoBase64;
        /// <summary>
        /// Keys of the enabled applications from the user response; FetchUserAsync replaces its
        /// contents on each successful reply.
        /// </summary>
        private List<string> UserApplications { get; set; } = new();

        /// <summary>
        /// Private constructor to prevent external instantiation.
        /// Initializes default values for authentication and API endpoints.
        /// Sets a default timeout of 30 seconds.
        /// </summary>
        private ConfigManager()
        {
            AuthUrl = string.Empty;
            MC3ApiUrl = string.Empty;
            _timeOut = 30000; //default 30 seconds timeout.
        }

        /// <summary>
        /// Gets the singleton instance of the ConfigManager.
        /// Creates a new instance if one doesn't exist.
        /// </summary>
        /// <returns>The singleton ConfigManager instance</returns>
        public static ConfigManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ConfigManager();
                    // Runs only when the instance is first created; ServicePointManager is
                    // process-wide, so this protocol choice also applies to the application's
                    // other HTTP connections.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                }
                return instance;
            }
        }

        public void Initialize(string configUrl, string platform, string platformVersion)
        {
            // All three inputs must be non-null and non-empty; otherwise nothing is stored and any
            // earlier configuration stays in effect.
            if(String.IsNullOrEmpty(configUrl) || String.IsNullOrEmpty(platform) || String.IsNullOrEmpty(platformVersion))
            {
                throw new ArgumentNullException("param is null");
            }
            // Trailing slashes are removed because every resource path added later begins with a
            // slash, so a base ending in a slash would otherwise produce two slashes in a row.
            _configUrl = configUrl.TrimEnd('/');
            // For platform "Win" and version "10" this yields
            // {"platform":"Win","platformversion":"10"} with no whitespace, because
            // Formatting.None is used.
            string jsonString = JsonConvert.SerializeObject(
                new ConfigPlatformInfo()
                {
                    Platform = platform,
                    PlatformVersion = platformVersion
                },
                Formatting.None,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            _platformInfoBase64 = Base64Encode(jsonString);
        }

        /// <summary>
        /// Gets a value indicating whether configuration has been fetched from the server
        /// </summary>
        public bool IsFetched
        {
            get
            {
                // True only when both addresses are non-empty, so a reply missing either one
                // counts as not fetched and a later fetch asks the server again.
                if (string.IsNullOrEmpty(AuthUrl)
                    || string.IsNullOrEmpty(MC3ApiUrl))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the authentication URL
        /// </summary>
        public string AuthUrl { get; private set; }

        /// <summary>
        /// Gets or sets the TORLENIX API URL
        /// </summary>
        public string MC3ApiUrl { get; private set; }
       
        public bool IsLcaAllowed
        {
            get
            {
               // The key is compared exactly and case-sensitively, so a server key of "LCA" would
               // not match.
               return UserApplications.Contains("lca");
            }
        }
        public bool IsEarlyAllowed
        {
            get
            {
               return UserApplications.Contains("early");
            }
        }
        /// <summary>
        /// Blocking wait fetching method
        /// </summary>
        public bool FetchConfiguration(Func<bool> cancelFunc, out bool isCanceled)
        {
            if(string.IsNullOrEmpty(_configUrl))
            {
                throw new InvalidOperationException("config not initialized");
            }

            isCanceled = false;
            try
            {
                bool waitCompleted = false;
                bool result = false;
                // The continuation is scheduled on the caller's synchronization context, or on the
                // thread pool when there is no current context.
                FetchConfigurationAsync().ContinueWith(task =>
                {
                    // If the fetch faulted, task.Result throws inside the continuation and
                    // waitCompleted is still set, so the loop ends and result stays false.
                    try { result = task.Result; } finally { waitCompleted = true; }
                }, System.Threading.SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);

                // Spins without sleeping and calls cancelFunc on every pass, until the
                // continuation runs or cancelFunc returns true.
                while (!waitCompleted)
                {
                    if (cancelFunc())
                    {
                        isCanceled = true;
                        break;
                    }
                }
                // After a cancel this is false unless the continuation had already finished; the
                // request itself keeps running and may still store the addresses later.
                return result;
            }
            catch (Exception )
            {
                return false;
            }
        }
        /// <summary>
        /// Blocking wait fetching method
        /// </summary>
        public bool FetchConfiguration()
        {
            if (string.IsNullOrEmpty(_configUrl))
            {
                throw new InvalidOperationException("config not initialized");
            }
            try
            {
                // Any exception from the request, including a timeout or an HttpRespException,
                // becomes a false result.
                return AsyncHelpers.RunSync<bool>(() => FetchConfigurationAsync());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Blocking wait fetching method
        /// </summary>
        public bool FetchUserData(string accessToken, Func<bool> cancelFunc, out bool isCanceled)
        {
            if (string.IsNullOrEmpty(_configUrl))
            {
                throw new InvalidOperationException("config not initialized");
            }
            isCanceled = false;

            bool waitCompleted = false;
            bool result = false;
            // Same polling pattern as FetchConfiguration, but there is no try block here, so a
            // missing synchronization context throws to the caller.
            FetchUserAsync(accessToken).ContinueWith(task =>
            {
                waitCompleted = true;
                result = task.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());

            while (!waitCompleted)
            {
                if (cancelFunc())
                {
                    isCanceled = true;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Blocking wait fetching method
        /// </summary>
        public bool FetchUserData(string accessToken)
        {
            if (string.IsNullOrEmpty(_configUrl))
            {
                throw new InvalidOperationException("config not initialized");
            }
            return AsyncHelpers.RunSync<bool>(() => FetchUserAsync(accessToken));
        }

        public bool IsApplicationAllowed(MCApplicationId appId)
        {
            switch (appId)
            {
                case MCApplicationId.Early:
                    return IsEarlyAllowed;
                case MCApplicationId.LCA:
                    return IsLcaAllowed;
                default:
                    return false;
            }
        }
        private async Task<bool> FetchConfigurationAsync()
        {
            // Once both addresses are stored, the server is not asked again and the method returns
            // true at once.
            if (!IsFetched)
            {
                string resource = "/configuration/" + _platformInfoBase64;
                ConfigResponse result = await AsyncHttpRestClient<ConfigResponse>.ExecuteRequestAsync(_configUrl, resource, _timeOut);

                if (result == null)
                    return false;

                // The values are copied even when empty, so the return value depends on IsFetched
                // and not just on a reply having arrived.
                AuthUrl = result.AuthUrl;
                MC3ApiUrl = result.MC3ApiUrl;
            }
            return IsFetched;
        }
        /// <summary>
        /// fetch user data async.
        /// </summary>
        private async Task<bool> FetchUserAsync(string accessToken)
        {
            string resource = "/user/" + _platformInfoBase64;
            UserResponse result = await AsyncHttpRestClient<UserResponse>.ExecuteRequestAsync(_configUrl, resource, _timeOut, accessToken);

            if (result == null)
                return false;

            UserApplications.Clear();
            //check if applications exist in user data
            if(result.Applications != null)
            {
                // Only entries with Enabled true contribute their Key; if lca is enabled and early
                // is disabled, only "lca" is added, so IsLcaAllowed becomes true and
                // IsEarlyAllowed stays false.
                var validApplications = result.Applications
                .Where(app => app.Enabled)
                .Select(app => app.Key)
                .ToList();

                if (validApplications != null)
                {
                    UserApplications.AddRange(validApplications);
                }

            }
            // Returns true for any non-null reply, including one with no Applications list.
            return true;
        }


        private string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }
    }
}
