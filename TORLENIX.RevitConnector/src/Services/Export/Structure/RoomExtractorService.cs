/*
 * Reads the rooms of a Revit document as SpaceData through the room extractor and times the pass
 * with a stopwatch started on entry. Room tags are collected once and handed to each extraction.
 * In check mode each room goes through CheckRoom and every non-null result is kept. In export mode
 * a failed extraction becomes null, and only non-null rooms with CanBeExported set are returned,
 * together with the elapsed seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TORLENIX.RevitConnector.Interfaces.Extract.Structure;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Interfaces.Rooms;
using TORLENIX.RevitConnector.Models.TORLENIX;

namespace TORLENIX.RevitConnector.Services.Export.Structure;

public class RoomExtractorService : IRoomExtractorService
{
    private readonly IRevitRoomExtractor _roomExtractor;
    private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;

    public RoomExtractorService(
        IRevitRoomExtractor roomExtractor,
        IFilteredElementCollectorFactory filteredElementCollectorFactory)
    {
        _roomExtractor = roomExtractor;
        _filteredElementCollectorFactory = filteredElementCollectorFactory;
    }
    
    public (List<SpaceData> Rooms, double Seconds) ExtractRooms(Document document, bool forCheck)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        using var collectorRoomTags = _filteredElementCollectorFactory.CreateElementCollector(document, false,
            BuiltInParameter.ELEM_CATEGORY_PARAM_MT);
        // OfClass(SpatialElementTag) also returns area and space tags. The as-cast turns those
        // into null, and OfType then drops them, leaving only RoomTag.
        var roomTags = collectorRoomTags.OfClass(typeof(SpatialElementTag))
            .Select(tag => tag as RoomTag)
            .OfType<RoomTag>().ToList();
        var revitRooms = GetRevitRooms(document);
        // In check mode the CanBeExported filter is skipped, so rooms that cannot be exported are
        // still returned for inspection.
        var rooms = revitRooms.Select(room => forCheck ? 
                _roomExtractor.CheckRoom(room) :
                GetRoom(room, roomTags))
            .OfType<SpaceData>()
            .Where(room => forCheck || room.CanBeExported)
            .ToList();
        
        return (rooms, stopwatch.Elapsed.TotalSeconds);
    }

    private List<global::Autodesk.Revit.DB.Architecture.Room> GetRevitRooms(Document document)
    {
        using var collectorRooms = _filteredElementCollectorFactory.CreateElementCollector(document, true, 
            BuiltInParameter.ROOM_NUMBER);
        // OfClass(SpatialElement) also yields areas and spaces; OfType keeps only architectural
        // Room instances.
        var rooms = collectorRooms.OfClass(typeof(SpatialElement))
            .OfType<global::Autodesk.Revit.DB.Architecture.Room>()
            .ToList();
        
        return rooms;
    }

    /// <summary>
    /// Any exception from ExtractRoom is swallowed and turned into null, so one failing room does
    /// not stop the export. The null is later dropped without a report.
    /// </summary>
    private SpaceData? GetRoom(global::Autodesk.Revit.DB.Architecture.Room room, List<RoomTag> roomTags)
    {
        try
        {
            return _roomExtractor.ExtractRoom(room, roomTags);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
