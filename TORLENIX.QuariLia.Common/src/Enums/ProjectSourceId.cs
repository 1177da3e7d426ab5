/*
 * Where a project comes from; NotDefined is the default value.
 */
namespace TORLENIX.QuariLia.Common.Enums
{
  public enum ProjectSourceId
  {
    NotDefined = 0,
    ProjectOnline = 1,
    TORLENIX = 2,
    Cloud = ProjectOnline,
    EcoDesign = ProjectOnline,
    Early = TORLENIX,
  }
}
