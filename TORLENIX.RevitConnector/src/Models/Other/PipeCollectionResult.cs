/*
 * Collects the pipe and drainage entities found in a model, one list per entity kind, together
 * with the seconds spent collecting each kind. GetExtractInformation pairs every kind's fixed type
 * key with its list count and stored time, giving one statistics entry per kind. Times must be
 * stored under exactly those keys to be reported.
 */
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Model;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class PipeCollectionResult
    {
        /// <summary>
        /// All lists start empty, so the counts taken in GetExtractInformation are valid even when
        /// nothing was collected.
        /// </summary>
        public List<McPipeNetwork> PipeNetworks { get; set; } = new List<McPipeNetwork>();
        public List<McPipeSegment> Pipes { get; set; } = new List<McPipeSegment>();
        public List<McPipeFitting> PipeFittings { get; set; } = new List<McPipeFitting>();
        public List<McPipeComponent> PipeComponents { get; set; } = new List<McPipeComponent>();
        public List<McPipeTerminal> PipeTerminals { get; set; } = new List<McPipeTerminal>();
        public List<McPipeHCU> PipeHeatingUnits { get; set; } = new List<McPipeHCU>();
        public List<McPipeManifold> PipeManifolds { get; set; } = new List<McPipeManifold>();
        public List<McPipeShunt> PipeShunts { get; set; } = new List<McPipeShunt>();

        public List<McDrainageNetwork> DrainageNetworks { get; set; } = new List<McDrainageNetwork>();
        public List<McDrainageSegment> DrainagePipes { get; set; } = new List<McDrainageSegment>();
        public List<McDrainageFitting> DrainageFittings { get; set; } = new List<McDrainageFitting>();
        public List<McDrainageComponent> DrainageComponents { get; set; } = new List<McDrainageComponent>();
        public List<McDrainageTerminal> DrainageTerminals { get; set; } = new List<McDrainageTerminal>();

        /// <summary>
        /// Keyed by type strings such as "mcPipeSeg". Keys that GetExtractInformation does not list
        /// are never reported.
        /// </summary>
        public Dictionary<string, double> ExtractTimes = new Dictionary<string, double>();

        /// <summary>
        /// A kind with no stored time gets 0 seconds, so every kind still appears with its element
        /// count.
        /// </summary>
        private KeyValuePair<string, EntityClassCollectInformation> GetExtractInformationForMEPType(string mepType, int count)
        {
            if (!this.ExtractTimes.TryGetValue(mepType, out var time))
            {
                time = 0;
            }
            return new KeyValuePair<string, EntityClassCollectInformation>(mepType, new EntityClassCollectInformation() { CollectAndCheckTimeSeconds = time, ElementCount = count });
        }

        /// <summary>
        /// Each of the thirteen fixed, distinct keys gives one entry. For example, a stored
        /// "mcPipeSeg" time of 1.5 with 40 pipes gives 1.5 seconds and 40 elements.
        /// </summary>
        public Dictionary<string, EntityClassCollectInformation> GetExtractInformation()
        {
            var extractResult = new List<KeyValuePair<string, EntityClassCollectInformation>>
            {
                GetExtractInformationForMEPType("mcPipeNetwork", PipeNetworks.Count),
                GetExtractInformationForMEPType("mcPipeSeg", Pipes.Count),
                GetExtractInformationForMEPType("mcPipeFit", PipeFittings.Count),
                GetExtractInformationForMEPType("mcPipeCom", PipeComponents.Count),
                GetExtractInformationForMEPType("mcPipeTrm", PipeTerminals.Count),
                GetExtractInformationForMEPType("mcHCU", PipeHeatingUnits.Count),
                GetExtractInformationForMEPType("mcPipeMfd", PipeManifolds.Count),
                GetExtractInformationForMEPType("mcPipeShunt", PipeShunts.Count),

                GetExtractInformationForMEPType("mcDrgeNetwork", DrainageNetworks.Count),
                GetExtractInformationForMEPType("mcDrgeSeg", DrainagePipes.Count),
                GetExtractInformationForMEPType("mcDrgeFit", DrainageFittings.Count),
                GetExtractInformationForMEPType("mcDrgeCom", DrainageComponents.Count),
                GetExtractInformationForMEPType("mcDrgeTrm", DrainageTerminals.Count),

            };
            return extractResult.ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
