using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Models.Import;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using System;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Revit
{
    /// <summary>
    /// Reads, creates and updates rooms and spaces, their separation lines, and the link from each
    /// of them to an TORLENIX GUID.
    /// </summary>
    public interface IRevitSpaceService
    {
        #region Spatial Elements
        /// <summary>
        /// Gets spatial elements of the specified type from the document.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <param name="spatialElementType">Type of the spatial element.</param>
        /// <returns>A <see cref="List{T}"/> of the found spatial elements.</returns>
        public List<SpatialElement> GetRevitSpatialElements( Document document, SpatialElementType spatialElementType );

        /// <summary>
        /// Gets MEP spaces from the document.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <returns>A <see cref="List{T}"/> of the found MEP spaces.</returns>
        public List<Space> GetRevitSpaces( Document document );

        /// <summary>
        /// Gets architectural rooms from the document.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <returns>A <see cref="List{T}"/> of the found rooms.</returns>
        public List<Room> GetRevitRooms( Document document );

        /// <summary>
        /// Validates if the door and window links to any model elements.
        /// </summary>
        /// <param name="document">The Revit Document.</param>
        /// <param name="spatialElementType"><see cref="SpatialElementType"/></param>
        /// <returns>Is there links to spatial elements.</returns>
        public bool ValidateSpatialElementLinks( Document document, SpatialElementType spatialElementType );

        /// <summary>
        /// Gets dictionaries having spatial element ids as keys and numbers and names as values.
        /// </summary>
        /// <param name="document">The Revit Document.</param>
        /// <param name="spatialElementType"><see cref="SpatialElementType"/></param>
        /// <returns>The <see cref="Dictionary{TKey, TValue}"/> of the spatial element ids and values.</returns>
        public Dictionary<ElementId, ( string number, string name )> GetNumbersAndNames( Document document, SpatialElementType spatialElementType );

        /// <summary>
        /// Gets the number and name of the specified spatial element.
        /// </summary>
        /// <param name="spatialElement">The spatial element.</param>
        /// <returns>The <see cref="Tuple{T1, T2}"/> of the elements number and name.</returns>
        public ( string number, string name ) GetNumberAndName( SpatialElement spatialElement );
        #endregion

        #region Creation
        /// <summary>
        /// Checks if the specified spatial element exists in the list of existing spatial elements.
        /// If a matching element is found it may be mapped to the room/space.
        /// </summary>
        /// <param name="document">The Document.</param>
        /// <param name="spatialElementType">Type of the spatial element.</param>
        /// <param name="existingSpatialElements">Existing spatial elements to check against.</param>
        /// <param name="spaceIds">Mapping of space element IDs to unique identifiers.</param>
        /// <param name="sri">The information payload of the room/space.</param>
        /// <param name="mappableSpace">The matching spatial element to map.</param>
        /// <returns>True if the specified element exists.</returns>
        public bool SpatialElementExists( Document document,
                                   SpatialElementType spatialElementType,
                                   List<SpatialElement> existingSpatialElements,
                                   Dictionary<ElementId, ( string number, string name )> spaceIds,
                                   SpaceRoomInformation sri,
                                   out SpatialElement mappableSpace );

        /// <summary>
        /// Checks if the geometry of the space has changed compared to the TORLENIX space data.
        /// </summary>
        /// <param name="space">The Revit space.</param>
        /// <param name="sri">The TORLENIX space data.</param>
        /// <returns>True if the geometry has changed; otherwise, false.</returns>
        public bool HasSpaceGeometryChanged( Space space, SpaceRoomInformation sri );

        /// <summary>
        /// Gets the boundary segments and level of a spatial element.
        /// </summary>
        /// <param name="document">The Document.</param>
        /// <param name="sri">The TORLENIX space information.</param>
        /// <returns>A tuple containing the insert point, boundary segments, and level.
        /// Boundary segment point locations are in meters relative to the level.</returns>
        public Tuple<UV, Polygon, Level> GetSpaceGeometry( Document document, SpaceRoomInformation sri );

        /// <summary>
        /// Creates a new spatial element (room or space) in the document.
        /// </summary>
        /// <param name="document">The Document.</param>
        /// <param name="spatialElementType">Type of the spatial element.</param>
        /// <param name="sri">The TORLENIX space information.</param>
        /// <returns>The created spatial element.</returns>
        public SpatialElement CreateSpatialElement( Document document, SpatialElementType spatialElementType, SpaceRoomInformation sri );

        /// <summary>
        /// Updates the geometry and related information of a spatial element.
        /// </summary>
        /// <param name="spatialElement">The spatial element to update.</param>
        /// <param name="sri">The TORLENIX space information.</param>
        /// <returns>True if the update is successful; otherwise, false.</returns>
        public bool UpdateSpatialElementGeometry( SpatialElement spatialElement, SpaceRoomInformation sri );
        #endregion

        #region Room Separation Lines
        /// <summary>
        /// Deletes all unused room separation lines (those without rooms inside their boundaries) in the document.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public bool DeleteObsoleteRoomBoundaries( Document document );

        /// <summary>
        /// Creates new room boundary line(s) based on TORLENIX space or room information.
        /// </summary>
        /// <param name="document">The Document.</param>
        /// <param name="roomId">The Id of the room the separation lines are for.</param>
        /// <param name="sri">The spatial element information payload including geometry / boundary.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public bool CreateRoomBoundary( Document document, ElementId roomId, SpaceRoomInformation sri );

        /// <summary>
        /// Deletes all the room boundaries of the specified room.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <param name="roomId">The id of the room the room boundaries are for.</param>
        public void DeleteRoomBoundaries( Document document, string roomId );
        #endregion

        #region TORLENIX Guid Handling
        /// <summary>
        /// Links the TORLENIX unique GUID to a spatial element via a shared parameter.
        /// </summary>
        /// <param name="spatialElement">The Revit room.</param>
        /// <param name="mc3Guid">The unique object ID (TORLENIX GUID).</param>
        /// <returns>True if successful, otherwise false.</returns>
        public bool LinkToMC3Room( SpatialElement spatialElement, string mc3Guid );

        /// <summary>
        /// Removes the link to the TORLENIX GUID parameter from a room.
        /// </summary>
        /// <param name="spatialElement">The Revit room.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public bool RemoveLinkToMC3Room( SpatialElement spatialElement );

        /// <summary>
        /// Gets the TORLENIX GUID parameter value from a spatial element.
        /// </summary>
        /// <param name="spatialElement">The spatial element.</param>
        /// <param name="mc3Guid">The GUID value.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public bool GetMC3Guid( SpatialElement spatialElement, out string mc3Guid );
        #endregion
    }
}
