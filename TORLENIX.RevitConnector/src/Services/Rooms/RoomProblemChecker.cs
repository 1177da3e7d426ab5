/*
 * Gathers room problems for one document so RoomFixerService.FixRooms can act on them. Rooms are
 * extracted through the room extractor service and only those classified as Redundant are kept.
 * Missing rooms come from the missing-room checker. Both lists are returned with the document.
 */
using Autodesk.Revit.DB;

using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Rooms;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Models.Revit;

namespace TORLENIX.RevitConnector.Services.Rooms;

public class RoomProblemChecker : IRoomProblemChecker
{
    private readonly IMissingRoomChecker _missingRoomChecker;
    private readonly IRoomExtractorService _roomExtractorService;

    public RoomProblemChecker(
        IMissingRoomChecker missingRoomChecker,
        IRoomExtractorService roomExtractorService)
    {
        _missingRoomChecker = missingRoomChecker;
        _roomExtractorService = roomExtractorService;
    }

    public RoomProblemCheckerResults CheckForRoomProblems(Document document)
    {
        // Only the first tuple item of the extraction result is used; the rest is discarded.
        var spaceData = _roomExtractorService.ExtractRooms(document, true).Item1;
        var missingRooms = _missingRoomChecker.CheckMissingRooms(document);

        return new RoomProblemCheckerResults
        {
            MissingRooms = missingRooms,
            RedundantRooms =
                spaceData.Where(x => x.State == RoomState.Redundant).Select(x => x.Room).ToList(),
            Document = document
        };
    }
}
