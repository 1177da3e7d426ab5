namespace TORLENIX.RevitConnector.Enums;

/// <summary>
/// Implicit values 0 to 5; Unknown is 0, which is the default value.
/// </summary>
public enum RoomState
{
    Unknown,
    Placed,
    NotPlaced,
    NotEnclosed,
    Redundant,
    Invalid
}
