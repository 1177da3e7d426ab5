/*
 * Usage statistics sent to statistics/track: one command run with its per-entity-class timings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TORLENIX.QuariLia.ApiClient.Model.Statistics
{
    /// <summary>
    /// Sent as the JSON body of PostTrackAsync. ErrorDescription and the nested objects are dropped
    /// when null, but the timing is always written.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class StatisticsRequest
    {
        public string SubscriptionId { get; set; }
        public string ProjectId { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string CommandId { get; set; }
        public double CommandTotalTimeSeconds { get; set; }
        public string ErrorDescription { get; set; }
        /// <summary>
        /// Holds one entry per entity class handled by the command. Each entry gives an element
        /// count and separate read-and-check and upload times in seconds.
        /// </summary>
        public List<StatisticsPerformanceData> PerformanceData { get; set; }
        public StatisticsApplicationInformation ApplicationInformation { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class StatisticsPerformanceData
    {
        public string EntityClassIdentifier { get; set; }
        public int CountOfElements { get; set; }
        public double ReadAndCheckTimeSeconds { get; set; }
        public double UploadTimeSeconds { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class StatisticsApplicationInformation
    {
        /// <summary>
        /// Both counts are plain ints, so they are written as 0 when no spaces were created or
        /// failed.
        /// </summary>
        public int AutomaticallyCreatedSpacesCount { get; set; }
        public int FailedToCreateSpacesCount { get; set; }
    }
}
