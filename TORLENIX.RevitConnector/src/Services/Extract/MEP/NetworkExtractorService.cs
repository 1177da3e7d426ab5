using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Utils;

namespace TORLENIX.RevitConnector.Services.Extract.MEP
{
    /// <summary>
    /// Exports premade Revit systems of ducts and pipe into BelviLix system network data.
    /// </summary>
    public class NetworkExtractorService : INetworkExtractorService
    {
        private readonly IFilteredElementCollectorFactory _filteredElementCollectorFactory;

        public NetworkExtractorService(IFilteredElementCollectorFactory filteredElementCollectorFactory)
        {
            // The factory is injected so collectors can be created per call and disposed after
            // use.
            _filteredElementCollectorFactory= filteredElementCollectorFactory;
        }

        /// <summary>
        /// Exports ventilation system networks from Revit.
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public List<McVentNetwork> ExtractVentNetworks(Document document)
        {
            // Collect all revit ventilation system objects
            using var systemCollector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.ELEMENT_IS_ELEMENT_TYPE_PARAM);
            // Both the category and the class filter apply, so only MEPSystem instances in the
            // duct system category are kept.
            var revitVentSystems = systemCollector
                .OfCategory(BuiltInCategory.OST_DuctSystem)
                .OfClass(typeof(MEPSystem))
                .Cast<MEPSystem>()
                .ToList();

            var ventNetworks = revitVentSystems
                .Select(system => GetVentNetwork(system))
                .ToList();

            return ventNetworks;
        }

        /// <summary>
        /// Exports pipe system (except drainage) networks from Revit.
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public List<McPipeNetwork> ExtractPipeNetworks(Document document)
        {
            // Collect all revit piping system objects
            using var systemCollector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.ELEMENT_IS_ELEMENT_TYPE_PARAM);
            var revitVentSystems = systemCollector
                .OfCategory(BuiltInCategory.OST_PipingSystem)
                .OfClass(typeof(PipingSystem))
                .Cast<PipingSystem>()
                .Where(system => system.SystemType != PipeSystemType.Sanitary)
                .ToList();

            var pipeNetworks = revitVentSystems
                .Select(system => GetPipeNetwork(system))
                .ToList();

            return pipeNetworks;
        }

        /// <summary>
        /// Exports drainage pipe system networks from Revit.
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public List<McDrainageNetwork> ExtractDrainageNetworks(Document document)
        {
            // Collect all revit piping system objects
            using var systemCollector = _filteredElementCollectorFactory.CreateElementCollector(document, true, BuiltInParameter.ELEMENT_IS_ELEMENT_TYPE_PARAM);
            var revitVentSystems = systemCollector
                .OfCategory(BuiltInCategory.OST_PipingSystem)
                .OfClass(typeof(PipingSystem))
                .Cast<PipingSystem>()
                .Where(system => system.SystemType == PipeSystemType.Sanitary)
                .ToList();

            var drainageNetworks = revitVentSystems
                .Select(system => GetDrainageNetwork(system))
                .ToList();

            return drainageNetworks;
        }

        /// <summary>
        /// Creates MC Ventilation network instance from Revit system.
        /// </summary>
        /// <param name="system"></param>
        /// <returns></returns>
        private McVentNetwork GetVentNetwork(MEPSystem system)
        {
            var network = new McVentNetwork();

            // The network id comes from GetElementExportId, so elements that reference this system
            // should resolve to the same id.
            network.EntityId = system.GetElementExportId();
            network.EntityName = system.Name;

            return network;
        }

        /// <summary>
        /// Creates MC Pipe network instance from Revit system.
        /// </summary>
        /// <param name="system"></param>
        /// <returns></returns>
        private McPipeNetwork GetPipeNetwork(PipingSystem system)
        {
            var network = new McPipeNetwork();

            // Same id and name mapping as the ventilation network; only the result type differs.
            network.EntityId = system.GetElementExportId();
            network.EntityName = system.Name;

            return network;
        }

        /// <summary>
        /// Creates MC Drainage network instance from Revit system.
        /// </summary>
        /// <param name="system"></param>
        /// <returns></returns>
        private McDrainageNetwork GetDrainageNetwork(PipingSystem system)
        {
            var network = new McDrainageNetwork();

            // Drainage networks take their id the same way as pipe networks, so ids stay
            // consistent across both lists.
            network.EntityId = system.GetElementExportId();
            network.EntityName = system.Name;

            return network;
        }
    }
}
