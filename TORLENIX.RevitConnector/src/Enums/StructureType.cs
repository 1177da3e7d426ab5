namespace TORLENIX.RevitConnector.Enums;

/// <summary>
/// Combinable flags: WindowsAndDoors is 2|4 = 6, and All is 511, the sum of every single flag from
/// 1 to 256.
/// </summary>
[Flags]
public enum StructureType
{
    Walls = 1,
    Windows = 2,
    Doors = 4,
    WindowsAndDoors = 6,
    Columns = 8,
    CurtainWalls = 16,
    Stairs = 32,
    Floors = 64,
    Ceilings = 128,
    Beams = 256,
    All = 511
}
