/*
 * Short codes for the service disciplines, such as ventilation, piping and electrical.
 */
namespace TORLENIX.QuariLia.Common.Enums
{
  public struct MC3DisciplineId
  {
    public const string Ventilation = "VENT";
    public const string Piping = "PIPE";
    public const string Electrical = "ELEC";
    public const string Energy = "EGY";
    public const string LCA = "LCA";
  }
}
