using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Models.TORLENIX;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Interfaces.MEP
{
    /// <summary>
    /// Gives positions, bounding boxes and component geometry of product instances, and the
    /// dimensions of two-sided fittings.
    /// </summary>
    public interface IProductGeometryService
    {
        /// <summary>
        /// The storey data is passed in because the position is set against that storey.
        /// </summary>
        Position GetInstancePosition( FamilyInstance instance, BuildingStoreyData storeyData );

        /// <summary>
        /// Gets the geometry of fitting as a bounding box.
        /// </summary>
        /// <param name="instance">The Revit fitting.</param>
        /// <returns>The <see cref="VolumeGeometryDefinition"/> of the fitting.</returns>
        VolumeGeometryDefinition GetBoundingBoxGeometry( FamilyInstance instance );
        /// <summary>
        /// This overload works from the family symbol, not from a placed instance.
        /// </summary>
        VolumeGeometryDefinition GetBoundingBoxGeometry( FamilySymbol symbol );
        /// <summary>
        /// Returns the geometry of a component instance.
        /// </summary>
        VolumeGeometryDefinition GetComponentGeometry( FamilyInstance instance );

        /// <summary>
        /// Gets the dimensions of a two-sided fitting.
        /// </summary>
        /// <param name="fitting">The Revit fitting.</param>
        /// <param name="serviceFunctionId">The TORLENIX service function id of the fitting.</param>
        /// <returns>The <see cref="FittingDimensions"/> of the fitting.</returns>
        FittingDimensions GetFittingDimensions( FamilyInstance fitting, string serviceFunctionId );
    }
}
