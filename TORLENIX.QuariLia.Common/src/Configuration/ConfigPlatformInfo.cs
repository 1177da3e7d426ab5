using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace TORLENIX.QuariLia.Common.Configuration
{
    /// <summary>
    /// Represents platform information with its components
    /// </summary>
    public class ConfigPlatformInfo
    {
        /// <summary>
        /// Gets or sets the platform identifier
        /// </summary>
        [JsonProperty("platform")]
        public string Platform { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the platform version
        /// </summary>
        [JsonProperty("platformversion")]
        public string PlatformVersion { get; set; } = string.Empty;
    }
}
