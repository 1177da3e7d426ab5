/*
 * Carries a roof's geometry as one advanced definition, a list of them, or a plain definition; any
 * of these may be null.
 */
using ApiGeometry = TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    public class RoofGeometryResult
    {
        public ApiGeometry.AdvancedGeometryDefinition? AdvancedGeometryDefinition { get; set; }
        public List<ApiGeometry.AdvancedGeometryDefinition>? AdvancedGeometryDefinitions { get; set; }
        public ApiGeometry.GeometryDefinition? GeometryDefinition { get; set; }
    }
}
