using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.RevitConnector.Models.TORLENIX;
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Models.Other;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Revit
{
    /// <summary>
    /// Handles levels and storeys for both export and import, matching them by storey id or falls
    /// back on height.
    /// </summary>
    public interface ILevelService
    {
        #region Extracting
        /// <summary>
        /// Gets a list of the storeys with their unique ids and heights (mm).
        /// Omittes all the hidden storeys.
        /// </summary>
        /// <param name="document">The revit Document</param>
        /// <returns>A <see cref="List{T}"/> of <see cref="BuildingStoreyData"/> objects </returns>
        List<BuildingStoreyData> GetBuildingStories( Document document );

        /// <summary>
        /// Gets a list of the transformed storeys with their unique ids and heights (mm).
        /// Omittes all the hidden storeys.
        /// </summary>
        /// <param name="document">The revit Document</param>
        /// <returns>A <see cref="List{T}"/> of <see cref="BuildingStoreyData"/> objects</returns>
        List<BuildingStoreyData> GetTransformedBuildingStories( Document document );

        /// <summary>
        /// Extracts building stories from a Revit document.
        /// This method does not rely on publicity of a building story, all of them are extracted.
        /// </summary>
        /// <param name="document">The Revit document containing level data, e.g. an architectural model</param>
        /// <param name="transform">An optional transformation to apply to the building stories. Default is <see langword="null"/></param>
        /// <returns>A <see cref="List{BuildingStoreyData}"/> of building stories</returns>
        List<BuildingStoreyData> ExtractBuildingStories( Document document, Transform transform = null );

        /// <summary>
        /// Gets a building story from a list based on the given element's parameter or position.
        /// </summary>
        /// <param name="element">The <see cref="Element"/></param>
        /// <param name="levelIdParameters">A <see cref="List{T}"/> of <see cref="BuiltInParameter"/>. Defines the level id parameters.</param>
        /// <param name="levelZ">The Z position of a level to be used if level id is empty.
        /// If the level id is empty and a single level is within 0.012 ft of the given position, it is assigned to the element.
        /// Otherwise <see langword="null"/> is returned.</param>
        /// <returns>The <see cref="BuildingStoreyQueryResult"/> of the query.</returns>
        BuildingStoreyQueryResult GetBuildingStoryByElementParametersOrPosition( Element element, List<BuiltInParameter> levelIdParameters, double? levelZ = null );

        /// <summary>
        /// Validates if the model storeys match with the design model storeys.
        /// </summary>
        /// <param name="document">The Revit document containing level data, e.g. an architectural model</param>
        /// <param name="designModelStoreys">The storeys of the design model</param>
        /// <returns>true if the model storeys match with the design model storeys, otherwise false</returns>
        bool ValidateDesignModelStories( Document document, List<BuildingStoreyData> designModelStoreys );

        /// <summary>
        /// Gets the TORLENIX storey data of an element by checking its level parameters, and if not found,
        /// comparing the element's position with the design model storeys' heights.
        /// </summary>
        /// <param name="element">The Revit element.</param>
        /// <returns>The different information for the instance's storey.</returns>
        BuildingStoreyData GetDesignModelStoreyOfElement( Element element );
        #endregion

        #region Parameters
        /// <summary>
        /// Returns the TORLENIX storey information for the building story with the id given.
        /// </summary>
        /// <param name="document">The Revit Document.</param>
        /// <param name="storeyId">The story's TORLENIX id.</param>
        /// <returns>The <see cref="BuildingStoreyData"/> object.</returns>
        BuildingStoreyData GetDesignModelStoreyById( Document document, string storeyId );

        /// <summary>
        /// Returns the TORLENIX building story data based on the provided element's storey id or level height to fall back on.
        /// </summary>
        /// <param name="document">The Revit Document.</param>
        /// <param name="storeyId">The story's TORLENIX id that the document element should belong to.</param>
        /// <param name="levelZ_mm">The z height of the element's level to fall back on if the storey id cannot be found.</param>
        /// <returns>The <see cref="BuildingStoreyData"/> object. Null if document element is none or story is not found from the stored model data.</returns>
        BuildingStoreyData GetStoreyByIdOrPosition( Document document, string storeyId, double? levelZ_mm = null );

        /// <summary>
        /// Returns the Revit level that the given TORLENIX story id or building story's z pos corresponds to in the given document.
        /// </summary>
        /// <param name="document">The Revit Document to find the level from.</param>
        /// <param name="storeyId">The story's TORLENIX id.</param>
        /// <param name="levelZ_mm">The level's z pos to fall back on if the story id is not found from the document.</param>
        /// <returns>The found Revit <see cref="Level"/> or null if no corresponding Revit level was found in the active document.</returns>
        Level GetLevelByStoreyIdOrPosition( Document document, string storeyId, double? levelZ_mm = null );

        /// <summary>
        /// Returns the floor plan view of the provided level if there is one.
        /// </summary>
        /// <param name="level">The given <see cref="Level"/>.</param>
        /// <returns>The <see cref="ViewPlan"/>; NULL if no view exists.</returns>
        ViewPlan GetFloorPlanViewForLevel( Level level );

        /// <summary>
        /// Creates or updates levels in the given revit document with the storeys given. Creates floor plan views for the levels if not existing yet.
        /// </summary>
        /// <param name="document">The Revit document where to create the levels.</param>
        /// <param name="designModelStoreys">The TORLENIX storeys that are to be created as Revit levels and floor plan views.</param>
        /// <returns>Is successful</returns>
        bool CreateAndUpdateLevelsAndPlanViews( Document document, List<McBuildingStorey> designModelStoreys );

        /// <summary>
        /// Sets the Revit name for levels in the given document.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <param name="designModelStoreys">The TORLENIX storeys that are to be created as Revit levels and floor plan views.</param>
        void SetLevelNames( Document document, List<McBuildingStorey> designModelStoreys );
        #endregion
    }
}
