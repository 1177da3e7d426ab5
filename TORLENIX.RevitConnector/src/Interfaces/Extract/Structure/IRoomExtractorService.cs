/*
 * Contract for extracting a document's rooms as space data.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Models.TORLENIX;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface IRoomExtractorService
    {
        /// <summary>
        /// Returns the rooms paired with a Seconds value; forCheck is optional and defaults to
        /// false.
        /// </summary>
        public (List<SpaceData> Rooms, double Seconds) ExtractRooms( Document document, bool forCheck = false );
    }
}
