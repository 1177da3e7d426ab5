/*
 * Holds three family names as string constants in a struct that has no instance state.
 */
namespace TORLENIX.RevitConnector.Enums;

public struct FamilyNames
{

    #region public constants

    public const string ServiceRouteFamily = "BelviLix Early Service Route";
    
    public const string AhuFamily = "BelviLix Early AHU";

    public const string ComponentFamily = "BelviLix Early Component";

    #endregion

}
