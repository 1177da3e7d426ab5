/*
 * Converts every panel and mullion of a curtain grid into a triangle mesh in a local frame set by
 * an origin in millimetres and a rotation angle. The public method collects panel ids and then
 * mullion ids, tags each with whether it is a panel, and resolves each to a family instance. Each
 * instance then goes through the private helper. The helper triangulates the fine-detail geometry
 * with the injected triangulator, moves the vertices to global millimetres with the instance
 * transform, maps them into the local frame and attaches the element colour.
 */
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Geometry
{
    public class CurtainGridGeometryService : ICurtainGridGeometryService
    {
        private readonly ISolidTriangulatorService _triangulatorService;

        #region Constructor

        public CurtainGridGeometryService(ISolidTriangulatorService triangulatorService)
        {
            _triangulatorService = triangulatorService;
        }

        #endregion

        #region Public methods

        public List<CurtainGridPartGeometry> ExtractCurtainGridGeometry(CurtainGrid curtainGrid, Document document, XYZ startPositionMm, double angleRadians)
        {
            // The result keeps this order, panels before mullions, and the bool is true only for
            // panels. If any id resolves to something other than a FamilyInstance, the whole
            // extraction throws instead of skipping that part.
            List<(FamilyInstance, bool)> panelsAndMullions = [.. curtainGrid.GetPanelIds().Select(id => (id, true)).Concat(curtainGrid.GetMullionIds().Select(id => (id, false))).Where(info => info.id != null).Select(info => (document.GetElement(info.id) as FamilyInstance ?? throw new InvalidOperationException("Curtain grid panel/mullion wasn't family instance"), info.Item2))];

            // Parts whose helper returned a null definition are dropped here, so the result can
            // hold fewer entries than the grid has ids.
            List<CurtainGridPartGeometry> panelsAndMullionsGeometry = [.. panelsAndMullions.Select(panelOrMullionInfo => GetPanelOrMullionGeometry(panelOrMullionInfo.Item1, panelOrMullionInfo.Item2, startPositionMm, angleRadians, document)).Where(panelOrMullionInfo => panelOrMullionInfo.geometryDefinition != null).Select(panelOrMullionInfo => new CurtainGridPartGeometry { GeometryDefinition = panelOrMullionInfo.geometryDefinition, IsPanel = panelOrMullionInfo.isPanel })];

            return panelsAndMullionsGeometry;
        }

        #endregion

        #region Private methods

        private (AdvancedGeometryDefinition geometryDefinition, bool isPanel) GetPanelOrMullionGeometry(FamilyInstance panelOrMullion, bool isPanel, XYZ startPositionMm, double angleRadians, Document document)
        {
            GeometryElement panelOrMullionGeometry = panelOrMullion.GetGeometryWithFineDetailLevel();
            (List<XYZ> vertices, List<int> triangleVertexIndexes) = _triangulatorService.GetTriangulationGeometry(panelOrMullionGeometry);

            // An empty triangulation yields a null definition, which the caller filters out.
            if (!vertices.Any())
            {
                return (null, isPanel);
            }

            Transform transform = panelOrMullion.GetTransform();

            // The instance transform must be applied first, because the local-frame conversion on
            // the next step expects global millimetre points.
            vertices = [.. vertices.Select(v => v.GetGlobalPointMm(transform))];

            vertices = vertices.TransformGlobalToLocalCoordinatesWithOriginAndAngle(startPositionMm, angleRadians);
            TriangleMesh mesh = vertices.CreateTriangleMesh(triangleVertexIndexes, panelOrMullionGeometry.GetElementColorAndOpacity(document));

            return (mesh, isPanel);
        }

        #endregion
    }
}
