/*
 * Platform keys for the design tools the connector supports.
 */
namespace TORLENIX.QuariLia.Common.Enums
{
  public struct ConfigPlatformId
  {
    public const string Revit = "revit";
    public const string AutoCAD = "autocad";
    public const string BricsCAD = "bricscad";
  }
}
