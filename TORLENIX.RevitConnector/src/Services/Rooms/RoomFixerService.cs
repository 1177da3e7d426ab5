/*
 * Repairs room problems inside one transaction whose warnings go through WarningSuppressor. A room
 * is created for each entry in MissingRooms, given the auto-created marker name and an empty
 * number, and deleted again when its converted area is below the minimum; every redundant room is
 * then deleted. Outcomes are counted in RoomFixerResults and the transaction is committed once at
 * the end.
 */
using Autodesk.Revit.DB;

using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Rooms;
using TORLENIX.RevitConnector.Models.Other;
using TORLENIX.RevitConnector.Services.Revit;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Rooms;

public class RoomFixerService : IRoomFixerService
{
    /// <summary>
    /// Threshold compared with the new room's area after unit conversion.
    /// </summary>
    private static readonly double MinAcceptableRoomAreaM2 = 1.0;
    private static readonly string AutoCreatedRoomName = "*AUTOCREATED SPACE*";


    public RoomFixerService()
    {
    }

    public RoomFixerResults FixRooms(RoomProblemCheckerResults roomProblems)
    {
        RoomFixerResults fixerResults = new();
        using Transaction transaction = new(roomProblems.Document);
        // Failure handling is set before Start so it covers every change, and the same options are
        // passed again to Commit.
        var failureHandlingOptions = transaction.GetFailureHandlingOptionsNoThrow();
        failureHandlingOptions.SetFailuresPreprocessor(new WarningSuppressor());
        transaction.SetFailureHandlingOptions(failureHandlingOptions);
        transaction.Start("Fixing room problems");

        var doc = roomProblems.Document;
        roomProblems.MissingRooms.Select((r, i) => (r, i)).ToList().ForEach(roomInfo =>
        {
            // Any creation failure except cancellation is counted and the loop continues;
            // cancellation propagates and leaves the transaction uncommitted.
            try
            {
                var newRoom =
                    doc.Create.NewRoom(null, roomInfo.r) ??
                    throw new InvalidOperationException("could not create room");
                RevitParameterUtils.SetStringParameter(newRoom, BuiltInParameter.ROOM_NAME, AutoCreatedRoomName);
                RevitParameterUtils.SetStringParameter(newRoom, BuiltInParameter.ROOM_NUMBER, string.Empty);
                if (RevitUnitUtils.ConvertFromInternalUnitsVolumeM2(newRoom.Area) <
                    MinAcceptableRoomAreaM2)
                {
                    // Rooms under the threshold are removed and counted in neither counter.
                    doc.Delete(newRoom.Id);
                    return;
                }

                fixerResults.CreatedRoomsCount++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                fixerResults.CouldNotCreateRoomsCount++;
            }
        });

        // Deletions are not guarded, so an exception here escapes before Commit.
        roomProblems.RedundantRooms.ForEach(room =>
        {
            doc.Delete(room.Id);
            fixerResults.DeletedDuplicateRoomsCount++;
        });

        transaction.Commit(failureHandlingOptions);

        return fixerResults;
    }
}
