using Newtonsoft.Json;

namespace TORLENIX.QuariLia.Common.Configuration
{
    /// <summary>
    /// Represents the server configuration response information
    /// </summary>
    public class ConfigResponse
    {
        /// <summary>
        /// Gets or sets the authentication URL
        /// </summary>
        [JsonProperty("AuthorityUrl")]
        public string AuthUrl { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the TORLENIX API URL
        /// </summary>
        [JsonProperty("MC3ApiUrl")]
        public string MC3ApiUrl { get; set; } = string.Empty;
    }
}
