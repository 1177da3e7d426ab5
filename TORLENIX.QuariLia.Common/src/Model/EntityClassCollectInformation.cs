/*
 * Per-entity-class collection statistics: how many elements were gathered and how long collecting
 * and checking them took.
 */
namespace TORLENIX.QuariLia.Common.Model
{
  public class EntityClassCollectInformation
  {
    public int ElementCount { get; set; }
    public double CollectAndCheckTimeSeconds { get; set; }
  }
}
