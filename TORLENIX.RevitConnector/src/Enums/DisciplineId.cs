/*
 * Disciplines with explicit values; NotDefined is 0, the default value.
 */
namespace TORLENIX.RevitConnector.Enums;

public enum DisciplineId
{
    NotDefined = 0,
    Structural = 1,
    Ventilation = 2,
    Piping = 3,
    Electrical = 4
}
