/*
 * Result of a room check in one document: plan circuits without a room and redundant rooms. IsOk
 * is true only when both lists are empty.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class RoomProblemCheckerResults
    {
        public bool IsOk => !MissingRooms.Any() && !RedundantRooms.Any();
        public Document Document { get; set; }
        public List<PlanCircuit> MissingRooms { get; set; } = new List<PlanCircuit>();
        public List<Room> RedundantRooms { get; set; } = new List<Room>();
    }
}
