/*
 * Collects a document's plan circuits that lack rooms and its redundant rooms. Both lists start
 * empty, and IsOk is true only when both are still empty.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class RoomProblemCheckerResults
    {
        #region Properties
        public Document Document { get; set; }
        public List<PlanCircuit> MissingRooms { get; set; } = new List<PlanCircuit>();
        public List<Room> RedundantRooms { get; set; } = new List<Room>();
        public bool IsOk { get { return !MissingRooms.Any() && !RedundantRooms.Any(); } }
        #endregion
    }
}
