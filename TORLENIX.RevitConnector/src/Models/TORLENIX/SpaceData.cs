/*
 * Pairs an exported space with its room and placement state; a missing state becomes Invalid, so
 * only spaces given the Placed state report that they can be exported.
 */
using Autodesk.Revit.DB.Architecture;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.RevitConnector.Enums;

namespace TORLENIX.RevitConnector.Models.TORLENIX;

public class SpaceData
{
    public string SpaceType { get; set; } = string.Empty;
    public string ServiceAreaSupply { get; set; } = string.Empty;
    public string ServiceAreaReturn { get; set; } = string.Empty;

    public SpaceData(McSpace mcSpace, RoomState? state = null, Room? room = null)
    {
        McSpace = mcSpace;
        State = state ?? RoomState.Invalid;
        Room = room;
    }

    public McSpace McSpace { get; internal set; }
    public RoomState State { get; set; }
    public Room? Room { get; set; }

    public bool CanBeExported => State == RoomState.Placed;
}
