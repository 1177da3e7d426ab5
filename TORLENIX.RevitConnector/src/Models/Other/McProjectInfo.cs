/*
 * Maps the service's project JSON fields "entityType" and "prjName" onto C# properties for
 * Newtonsoft deserialization.
 */
using Newtonsoft.Json;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class McProjectInfo
    {
        [JsonProperty("entityType")]
        public string EntityType { get; set; }

        [JsonProperty("prjName")]
        public string ProjectName { get; set; }
    }
}
