/*
 * Defines the JSON shapes exchanged with the configuration service. ConfigPlatformInfo is
 * serialized and Base64-encoded into the request path. ConfigResponse receives the body of the
 * configuration request, and UserResponse receives the body of the user request.
 * ConfigApplicationInfo is one entry of the user's application list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TORLENIX.QuariLia.Common.Configuration
{
    /// <summary>
    /// Base64-encoded message
    /// {
    ///    "platform": "Revit",
    ///    "platformversion": "2019"
    /// }
    /// e.g. ewoJInBsYXRmb3JtIjogIlJldml0IiwgCgkiaW50ZWdyYXRpb25Db3JlIiA6ICIxLjAuMC4wIiwKCSJwbGF0Zm9ybXZlcnNpb24iOiAiMjAxOSIKfQ==
    /// 
    /// Values
    /// platform: "Revit", "Acad", "BelviLix"
    /// platformversion: "2019","2021","2021u9"
    /// 
    /// Response JSON for /configuration
    /// {
    ///     "AuthorityUrl": "<Authority URL>",
    ///     "MC3ApiUrl": "<TORLENIX API URL>"
    /// }
    /// </summary>
    public class ConfigPlatformInfo
    {
        /// <summary>
        /// These lowercase names are the exact keys serialized into the encoded path, so renaming
        /// them changes what the service receives.
        /// </summary>
        [JsonProperty("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonProperty("platformversion")]
        public string PlatformVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// get /configuration/<base64 encode of ConfigPlatformInfo>
    /// </summary>
    public class ConfigResponse
    {
        /// <summary>
        /// The JSON key AuthorityUrl maps to the differently named AuthUrl property; an absent key
        /// leaves the empty default.
        /// </summary>
        [JsonProperty("AuthorityUrl")]
        public string AuthUrl { get; set; } = string.Empty;

        [JsonProperty("MC3ApiUrl")]
        public string MC3ApiUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// get /user/<base64 encode of ConfigPlatformInfo>
    /// </summary>
    public class UserResponse
    {
        /// <summary>
        /// Has no default, so it stays null when a response lacks Applications; the user fetch
        /// checks for that before reading it.
        /// </summary>
        [JsonProperty("Applications")]
        public List<ConfigApplicationInfo> Applications { get; set; }
    }

    /// <summary>
    /// {
    ///    "Enabled": false,
    ///    "Key": "early",
    ///    "Name": "MC Early",
    ///    "Url": "<application URL>"
    /// }
    /// </summary>
    public class ConfigApplicationInfo
    {
        /// <summary>
        /// Only entries with Enabled set to true contribute their Key to the user's allowed
        /// applications.
        /// </summary>
        [JsonProperty("Enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("Key")]
        public string Key { get; set; } = string.Empty;

        [JsonProperty("Name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("Url")]
        public string Url { get; set; } = string.Empty;
    }
}
