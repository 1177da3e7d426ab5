/*
 * Usage statistics for one command run, tying subscription, project and application identity to
 * the total command time and a list of per-step performance records. The performance list starts
 * empty so records can be appended without a null check.
 */
using System.Collections.Generic;
using TORLENIX.QuariLia.ApiClient.Model.Statistics;

namespace TORLENIX.QuariLia.Common.Model
{
  public class Statistics
  {
    public string SubscriptionId { get; set; }
    public string ProjectId { get; set; }
    public string ApplicationName { get; set; }
    public string ApplicationVersion { get; set; }
    public double CommandTotalTimeSeconds { get; set; }
    public StatisticsApplicationInformation ApplicationInformation { get; set; }
    public List<StatisticsPerformanceData> PerformanceData { get; set; } = new List<StatisticsPerformanceData>();
  }
}
