/*
 * Contract for extracting window and door openings; it takes wall geometries as input, so walls
 * must be extracted first.
 */
using TORLENIX.RevitConnector.Enums;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Extract.Structure
{
    public interface IWindowDoorExtractorService
    {
        /// <summary>
        /// collectableEntities defaults to StructureType.WindowsAndDoors.
        /// </summary>
        public List<McUnconnectedOpening> ExtractWindowAndDoorGeometries( Document document, List<McWall> wallGeometries, StructureType collectableEntities = StructureType.WindowsAndDoors );
    }
}
