/*
 * Shapes the JSON the server returns for a signed-in user: a list of applications, each with an
 * enabled flag, key, name and address. JsonProperty maps each property to the server's JSON field
 * name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TORLENIX.QuariLia.Common.Configuration
{
    /// <summary>
    /// Represents the server user data information
    /// </summary>
    public class UserResponse
    {
        /// <summary>
        /// Stays null when the JSON has no Applications field, which is why the reader checks for
        /// null before keeping the keys of enabled entries.
        /// </summary>
        [JsonProperty("Applications")]
        public List<ConfigApplicationInfo> Applications { get; set; }
    }

    public class ConfigApplicationInfo
    {
        /// <summary>
        /// Indicates whether the application is enabled
        /// </summary>
        [JsonProperty("Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Gets or sets the application's key identifier
        /// </summary>
        [JsonProperty("Key")]
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the application's name
        /// </summary>
        [JsonProperty("Name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the application's URL
        /// </summary>
        [JsonProperty("Url")]
        public string Url { get; set; } = string.Empty;
    }
}
