/*
 * Holds the ventilation elements collected from the model, grouped by kind, along with the
 * extraction time for each kind, and turns them into per-kind statistics. ExtractTimes is read
 * only under the fixed keys that GetExtractInformation uses, so a time stored under any other key
 * is ignored.
 */
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Models.Other
{
    public class VentCollectionResult
    {
        // Collected elements
        public List<McVentNetwork> VentNetworks { get; set; } = new();
        public List<McVentSegment> Ducts { get; set; } = new();
        public List<McVentFitting> DuctFittings { get; set; } = new();
        public List<McVentComponent> DuctComponents { get; set; } = new();
        public List<McVentTerminal> DuctTerminals { get; set; } = new();
        public List<McAhu> Ahus { get; set; } = new();
        public List<McClimateBeam> ClimateBeams { get; set; } = new();
        public List<McFanCoilUnit> FanCoils { get; set; } = new();

        /// <summary>
        /// A public field rather than a property; keys must match the names below exactly, such as
        /// mcVentSeg for ducts.
        /// </summary>
        public Dictionary<string, double> ExtractTimes = new Dictionary<string, double>();

        /// <summary>
        /// A kind with no recorded time gets 0 seconds, while its count always comes from the
        /// length of its list.
        /// </summary>
        private KeyValuePair<string, EntityClassCollectInformation> GetExtractInformationForMEPType(string mepType, int count)
        {
            return new (
                mepType,
                new EntityClassCollectInformation()
                {
                    CollectAndCheckTimeSeconds = ExtractTimes.TryGetValue(mepType, out double value) ? value : 0,
                    ElementCount = count
                }
            );
        }

        /// <summary>
        /// Always returns all eight kinds, even empty ones, for example mcAHU with count 0 and time
        /// 0; because the keys are distinct, ToDictionary cannot throw here.
        /// </summary>
        public Dictionary<string, EntityClassCollectInformation> GetExtractInformation()
        {
            return new List<KeyValuePair<string, EntityClassCollectInformation>>()
            {
                GetExtractInformationForMEPType("mcVentNetwork", VentNetworks.Count),
                GetExtractInformationForMEPType("mcVentSeg", Ducts.Count),
                GetExtractInformationForMEPType("mcVentFit", DuctFittings.Count),
                GetExtractInformationForMEPType("mcVentCom", DuctComponents.Count),
                GetExtractInformationForMEPType("mcVentTrm", DuctTerminals.Count),
                GetExtractInformationForMEPType("mcAHU", Ahus.Count),
                GetExtractInformationForMEPType("mcClimateBeam", ClimateBeams.Count),
                GetExtractInformationForMEPType("mcFCU", FanCoils.Count),
            }
            .ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
