/*
 * Two application disciplines with explicit values 1 and 2.
 */
namespace TORLENIX.RevitConnector.Enums;

public enum AppDisciplineId
{
    Structural = 1,
    MEP = 2
}
