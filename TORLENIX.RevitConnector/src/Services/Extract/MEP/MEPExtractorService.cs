/*
 * Gathers the ventilation and piping entities of a Revit document by calling one injected
 * extractor per element kind in a fixed sequence, and packs the lists into one result object. Each
 * pass times every extractor call separately with a single stopwatch and stores the seconds under
 * an entity-type key in the result's ExtractTimes. In the piping pass, the pipe, fitting,
 * component and terminal extractors each return one mixed list. Those lists are then split by each
 * item's EntityType string. No state is kept between calls beyond the injected services, so either
 * method can be called any number of times in any order.
 */
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Interfaces.Extract.MEP;
using TORLENIX.RevitConnector.Models.Other;

namespace TORLENIX.RevitConnector.Services.Extract.MEP
{
    public class MEPExtractorService : IMEPExtractorService
    {
        private readonly INetworkExtractorService _networkExtractorService;
        private readonly IMEPCurveExtractorService _mepCurveExtractorService;
        private readonly IFittingExtractorService _fittingExtractorService;
        private readonly IComponentExtractorService _componentExtractorService;
        private readonly ITerminalExtractorService _terminalExtractorService;
        private readonly IAhuExtractorService _ahuExtractorService;
        private readonly IMultiSystemDeviceExtractorService _multiSystemDeviceExtractorService;

        public MEPExtractorService(INetworkExtractorService networkExtractorService,
            IMEPCurveExtractorService mepCurveExtractorService,
            IFittingExtractorService fittingExtractorService,
            IComponentExtractorService componentExtractorService,
            ITerminalExtractorService terminalExtractorService,
            IAhuExtractorService ahuExtractorService,
            IMultiSystemDeviceExtractorService multiSystemDeviceExtractorService)
        {
            _networkExtractorService = networkExtractorService;
            _mepCurveExtractorService = mepCurveExtractorService;
            _fittingExtractorService = fittingExtractorService;
            _componentExtractorService = componentExtractorService;
            _terminalExtractorService = terminalExtractorService;
            _ahuExtractorService = ahuExtractorService;
            _multiSystemDeviceExtractorService = multiSystemDeviceExtractorService;
        }

        public VentCollectionResult ExtractVentilationElements(Autodesk.Revit.DB.Document document)
        {
            // For stats purposes
            var extractTimes = new Dictionary<string, double>();
            // The stopwatch starts here, so the first recorded time covers only the network
            // extraction.
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();
            // Records the seconds since the last restart under the given key and then restarts, so
            // each entry measures one extractor call alone rather than a running total; a repeated
            // key would overwrite the earlier time.
            void AddExtractTimeAndRestartTimer(string elementType)
            {
                extractTimes[elementType] = stopWatch.Elapsed.TotalSeconds;
                stopWatch.Restart();
            }

            var networks = _networkExtractorService.ExtractVentNetworks(document);
            AddExtractTimeAndRestartTimer("mcVentNetwork");

            var ducts = _mepCurveExtractorService.ExtractDucts(document);
            AddExtractTimeAndRestartTimer("mcVentSeg");

            var ductFittings = _fittingExtractorService.ExtractDuctFittings(document);
            AddExtractTimeAndRestartTimer("mcVentFit");

            var ductComponents = _componentExtractorService.ExtractDuctComponents(document);
            AddExtractTimeAndRestartTimer("mcVentCom");

            var ductTerminals = _terminalExtractorService.ExtractDuctTerminals(document);
            AddExtractTimeAndRestartTimer("mcVentTrm");

            var ahus = _ahuExtractorService.ExtractAhus(document);
            AddExtractTimeAndRestartTimer("mcAHU");

            // The same device extractor serves both climate beams and fan coils, chosen by the
            // numeric argument. Cast throws an InvalidCastException if a returned device is not of
            // the expected type. Cast is lazy, so ToList forces that check here and counts its
            // cost under this key.
            var climateBeams = _multiSystemDeviceExtractorService.ExtractDevices(document, 401).Cast<McClimateBeam>().ToList();
            AddExtractTimeAndRestartTimer("mcClimateBeam");

            var fanCoils = _multiSystemDeviceExtractorService.ExtractDevices(document, 402).Cast<McFanCoilUnit>().ToList();
            AddExtractTimeAndRestartTimer("mcFCU");

            return new VentCollectionResult()
            {
                VentNetworks = networks,
                Ducts = ducts,
                DuctFittings = ductFittings,
                DuctComponents = ductComponents,
                DuctTerminals = ductTerminals,
                Ahus = ahus,
                ClimateBeams = climateBeams,
                FanCoils = fanCoils,
                ExtractTimes = extractTimes
            };
        }

        public PipeCollectionResult ExtractPipingElements(Autodesk.Revit.DB.Document document)
        {
            // Same timing pattern as the ventilation pass, with piping keys.
            var extractTimes = new Dictionary<string, double>();
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();
            void AddExtractTimeAndRestartTimer(string elementType)
            {
                extractTimes[elementType] = stopWatch.Elapsed.TotalSeconds;
                stopWatch.Restart();
            }

            var networks = _networkExtractorService.ExtractPipeNetworks(document);
            AddExtractTimeAndRestartTimer("mcPipeNetwork");

            // Drainage networks need their own call. The calls below return heating and drainage
            // elements together in one list per kind, so their times also include the drainage
            // elements.
            var drainageNetworks = _networkExtractorService.ExtractDrainageNetworks(document);
            AddExtractTimeAndRestartTimer("mcDrgeNetwork");

            var pipes = _mepCurveExtractorService.ExtractPipes(document);
            AddExtractTimeAndRestartTimer("mcPipeSeg");

            var pipeFittings = _fittingExtractorService.ExtractPipeFittings(document);
            AddExtractTimeAndRestartTimer("mcPipeFit");

            var pipeComponents = _componentExtractorService.ExtractPipeComponents(document);
            AddExtractTimeAndRestartTimer("mcPipeCom");

            var pipeTerminals = _terminalExtractorService.ExtractPipeTerminals(document);
            AddExtractTimeAndRestartTimer("mcPipeTrm");

            // Each list keeps only the items whose EntityType equals one exact string, in source
            // order. For example, pipes typed mcPipeSeg, mcDrgeSeg, mcPipeSeg give two Pipes and
            // one DrainagePipes. An item whose type matches none of the listed strings lands in no
            // list. The casts throw if a type string and the item's runtime class disagree. This
            // sorting runs after the last timer entry, so it is not counted in ExtractTimes.
            return new PipeCollectionResult()
            {
                PipeNetworks = networks,
                Pipes = pipes.Where(t => t.EntityType.Equals("mcPipeSeg")).ToList(),
                PipeFittings = pipeFittings.Where(t => t.EntityType.Equals("mcPipeFit")).ToList(),
                PipeComponents = pipeComponents.Where(t => t.EntityType.Equals("mcPipeCom")).ToList(),
                PipeTerminals = pipeTerminals.Where(t => t.EntityType.Equals("mcPipeTrm")).Cast<McPipeTerminal>().ToList(),
                PipeManifolds = pipeFittings.Where(t => t.EntityType.Equals("mcPipeMfd")).Cast<McPipeManifold>().ToList(),
                PipeShunts = pipeTerminals.Where(t => t.EntityType.Equals("mcPipeShunt")).Cast<McPipeShunt>().ToList(),
                PipeHeatingUnits = pipeTerminals.Where(t => t.EntityType.Equals("mcHCU")).Cast<McPipeHCU>().ToList(),
                DrainageNetworks = drainageNetworks,
                DrainagePipes = pipes.Where(t => t.EntityType.Equals("mcDrgeSeg")).Cast<McDrainageSegment>().ToList(),
                DrainageFittings = pipeFittings.Where(t => t.EntityType.Equals("mcDrgeFit")).Cast<McDrainageFitting>().ToList(),
                DrainageComponents = pipeComponents.Where(t => t.EntityType.Equals("mcDrgeCom")).Cast<McDrainageComponent>().ToList(),
                DrainageTerminals = pipeTerminals.Where(t => t.EntityType.Equals("mcDrgeTrm")).Cast<McDrainageTerminal>().ToList(),
                ExtractTimes = extractTimes
            };
        }
    }
}
