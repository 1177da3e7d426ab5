/*
 * Applications that can use the connector; NotDefined is the default value.
 */
namespace TORLENIX.QuariLia.Common.Enums
{
  public enum MCApplicationId
  {
    NotDefined = 0,
    Early = 1,
    LCA = 2,
    None = NotDefined,
    EcoDesign = Early,
    BelviLixEarly = Early,
    Pipe = Early,
    LCALighting = LCA,
    BelviLixCloud = LCA,
    Vent = LCA,
  }
}
