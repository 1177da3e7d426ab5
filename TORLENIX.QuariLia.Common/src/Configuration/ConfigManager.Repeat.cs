/*
 * Holds the service addresses and the user's allowed applications for the process in one shared
 * instance. Initialize must run first: it stores the configuration URL and the platform info as
 * Base64 JSON, which both requests append to their path. FetchConfiguration fills AuthUrl and
 * MC3ApiUrl from the configuration request. FetchUserData fills the allowed application keys from
 * the user request, sent with a bearer token. Each fetch has a blocking form and a form that polls
 * a cancel callback while waiting, and all of them go through the private async methods and the
 * generic REST client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.QuariLia.Common.Enums;
using BelviLix.Authentication;

namespace TORLENIX.QuariLia.Common.Configuration
{
    public class ConfigManager
    {
        /// <summary>
        /// Created lazily by Instance on first access and then reused; nothing resets it.
        /// </summary>
        private static ConfigManager instance = null;

        /// <summary>
        /// timeout for config fetch in milliseconds
        /// </summary>
        int _timeOut;

        /// <summary>
        /// URL to fetch config. '/' is removed from the end
        /// </summary>
        string _configUrl;

        /// <summary>
        /// Base64-encoded platform info
        /// </summary>
        string _platformInfoBase64;
        /// <summary>
        /// Keys of the enabled applications from user fetches; the allowed-application checks
        /// compare against it with case-sensitive string equality.
        /// </summary>
        private List<String> UserApplications { get; set; } = new List<string>();

        private ConfigManager()
        {
            AuthUrl = string.Empty;
            MC3ApiUrl = string.Empty;
            // 30000 ms is 30 seconds, passed to the REST client as the cancel-after delay of each
            // request.
            _timeOut = 30000;
        }

        public static ConfigManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ConfigManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Initialize ConfigManager
        /// </summary>
        public void Initialize(string configUrl, string platform, string platformVersion)
        {
            // Any null or empty argument throws, so after a successful call _configUrl is
            // non-empty, which is the condition the fetch methods test.
            if (string.IsNullOrEmpty(configUrl) || string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(platformVersion))
            {
                throw new ArgumentNullException("param is null");
            }

            // Removes every trailing slash, e.g. 'host/api//' becomes 'host/api', so appending
            // '/configuration/...' yields exactly one separator.
            _configUrl = configUrl.TrimEnd('/');
            var configPlatform = new ConfigPlatformInfo()
            {
                Platform = platform,
                PlatformVersion = platformVersion
            };
            // Produces compact JSON such as {"platform":"P","platformversion":"2019"}; the
            // ignore-null setting has nothing to drop, because empty values were rejected above.
            var jsonStr = JsonConvert.SerializeObject(configPlatform, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // Encoded once here and reused unchanged by both fetches; calling Initialize again
            // replaces it, but addresses that were already fetched are kept.
            _platformInfoBase64 = Base64Encode(jsonStr);
        }


        /// <summary>
        /// Did fetching configuration succeeded?
        /// </summary>
        public bool IsFetched
        {
            get
            {
                // Both addresses must be non-empty, so a response carrying only one of them counts
                // as not fetched.
                if (string.IsNullOrEmpty(AuthUrl) || string.IsNullOrEmpty(MC3ApiUrl))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Authority URL,aka BelviLix Identity server
        /// </summary>
        public string AuthUrl { get; private set; }

        /// <summary>
        /// TORLENIX API URL
        /// </summary>
        public string MC3ApiUrl { get; private set; }

        /// <summary>
        /// Is LCA application allowed?
        /// </summary>
        public bool IsLcaAllowed
        {
            get
            {
                return UserApplications.Contains("lca");
            }
        }

        /// <summary>
        /// Is Early application allowed?
        /// </summary>
        public bool IsEarlyAllowed
        {
            get
            {
                return UserApplications.Contains("early");
            }
        }

        /// <summary>
        /// Fetch the BelviLix-web API URL
        /// </summary>
        public bool FetchConfiguration(Func<bool> cancelFunc, out bool isCanceled)
        {
            // Throws rather than returning false when Initialize has not succeeded; this check
            // sits outside the try.
            if (string.IsNullOrEmpty(_configUrl)) throw new InvalidOperationException("config not initialized");

            isCanceled = false;
            try
            {
                bool waitCompleted = false;
                bool result = false;

                // The continuation records the result, then completion; it runs on the
                // synchronization context current at this call, or on the thread pool without one.
                FetchConfigurationAsync().ContinueWith(task => {
                    try { result = task.Result; } finally { waitCompleted = true; }
                }, System.Threading.SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);

                // Calls cancelFunc on every pass, with no delay, until the continuation has run.
                // On cancel it stops waiting and returns result as it stands, which is false
                // unless the continuation already set it.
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
            catch (Exception)
            {
                // Exceptions raised while starting or awaiting the fetch here are reported as
                // false instead of propagating.
                return false;
            }
        }

        /// <summary>
        /// Fetch the BelviLix-web API URL
        /// </summary>
        public bool FetchConfiguration()
        {
            if (string.IsNullOrEmpty(_configUrl)) throw new InvalidOperationException("config not initialized");

            try
            {
                // Any exception that surfaces from RunSync, such as an HTTP error from the REST
                // client, is turned into false.
                return AsyncHelpers.RunSync(() => FetchConfigurationAsync());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fetch User data from BelviLix-web API
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="cancelFunc"></param>
        /// <param name="isCanceled"></param>
        /// <returns></returns>
        public bool FetchUserData(string accessToken, Func<bool> cancelFunc, out bool isCanceled)
        {
            // Unlike FetchConfiguration, this form has no try/catch, so exceptions thrown while
            // starting the fetch reach the caller.
            if (string.IsNullOrEmpty(_configUrl)) throw new InvalidOperationException("config not initialized");
            isCanceled = false;

            bool waitCompleted = false;
            bool result = false;

            FetchUserAsync(accessToken).ContinueWith(task => {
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
        /// Fetch User data from BelviLix-web API
        /// </summary>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        public bool FetchUserData(string accessToken)
        {
            if (string.IsNullOrEmpty(_configUrl)) throw new InvalidOperationException("config not initialized");

            return AsyncHelpers.RunSync(() => FetchUserAsync(accessToken));
        }

        /// <summary>
        /// Is application allowed
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public bool IsApplicationAllowed(MCApplicationId appId)
        {
            // Only Early and LCA map to an application key; every other id is reported as not
            // allowed.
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
            // Skips the request once both addresses are set, so later calls return true without
            // any network traffic.
            if (!IsFetched)
            {
                string resource = "/configuration/" + _platformInfoBase64;
                var result = await AsyncHttpRestClient<ConfigResponse>.ExecuteRequestAsync(_configUrl, resource, _timeOut);

                // A null deserialized body counts as failure and leaves the addresses unchanged.
                if (result == null) return false;

                AuthUrl = result.AuthUrl;
                MC3ApiUrl = result.MC3ApiUrl;
            }

            // Success is judged from the stored addresses, so a reply with an empty address makes
            // the method return false and the next call request again.
            return IsFetched;
        }

        private async Task<bool> FetchUserAsync(string accessToken)
        {
            // Uses the same encoded platform info as the configuration request, and the access
            // token goes out as a bearer header.
            string resource = "/user/" + _platformInfoBase64;
            var result = await AsyncHttpRestClient<UserResponse>.ExecuteRequestAsync(_configUrl, resource, _timeOut, accessToken);

            if (result == null) return false;

            UserApplications.Clear();

            if (result.Applications != null)
            {
                // Example: entries early (enabled) and lca (disabled) give [early], so
                // IsEarlyAllowed becomes true and IsLcaAllowed stays false.
                var userAppKeys = result.Applications.Where(app => app.Enabled).Select(app => app.Key).ToList();
                if (userAppKeys != null)
                {
                    // Keys are added to the list, which was cleared above for this reply.
                    UserApplications.AddRange(userAppKeys);
                }
            }
            
            // Returns true once a body was received, even when it listed no applications.
            return true;
        }

        private string Base64Encode( string plainText )
        {
            // Converts the UTF-8 bytes to standard Base64 with padding, which then goes into the
            // path as is.
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
    }
}
