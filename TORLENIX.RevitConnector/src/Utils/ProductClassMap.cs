/*
 * Holds a fixed two-way table between PartClassId values and pairs of an entity type code and a
 * service function code. The single shared instance is filled once in its constructor. Each query
 * method builds its own lookup over the collection the first time it runs and then reuses it.
 * GetMC3Classification goes from a part class to its code pair, and GetPartClassId goes from a
 * code pair back to a part class. Both report success through their return value and fill their
 * out parameters with empty or pcNone values on a miss.
 */
using TORLENIX.RevitConnector.Enums;
using System.Collections.ObjectModel;
using System.Linq;

namespace TORLENIX.RevitConnector.Utils
{
    /// <summary>
    /// Each item is one row of the table. The Collection base keeps rows in insertion order, and
    /// that order decides which row wins when a lookup key matches more than one row.
    /// </summary>
    public class ProductClassMap : Collection<ProductClassItem>
    {
        private static ProductClassMap instance;
        /// <summary>
        /// Built on the first GetMC3Classification call and never rebuilt, so rows added to the
        /// collection afterwards are not seen by that method.
        /// </summary>
        private ILookup<PartClassId, ProductClassItem> _partClassLookup;
        /// <summary>
        /// Keyed by the entity type code and service function code joined into one string with no
        /// separator. It is built on the first GetPartClassId call and never rebuilt.
        /// </summary>
        private ILookup<string, ProductClassItem> _mc3ClassLookup;

        /// <summary>
        /// Created on first access, which also runs Init, so every caller shares the same filled
        /// table.
        /// </summary>
        public static ProductClassMap Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ProductClassMap();
                }

                return instance;
            }
        }

        /// <summary>
        /// A part class with several rows yields the first one added. For pcpElbow the result is
        /// NWP_BEND with mcPipeFit. For pcdDuct it is mcVentSeg with an empty service function, and the
        /// method still returns true.
        /// </summary>
        public bool GetMC3Classification(PartClassId partClassId, out string entityTypeId, out string serviceFunctionId)
        {
            if (_partClassLookup == null)
            {
                _partClassLookup = this.ToLookup(x => x.PartClassId);
            }

            // Indexing an ILookup with a missing key gives an empty sequence rather than throwing,
            // so FirstOrDefault yields null for a part class with no row.
            var productClassItem = _partClassLookup[partClassId].FirstOrDefault();
            if (productClassItem == null)
            {
                entityTypeId = string.Empty;
                serviceFunctionId = string.Empty;
                return false;
            }

            entityTypeId = productClassItem.EntityTypeId;
            serviceFunctionId = productClassItem.ServiceFunctionId;
            return true;
        }

        /// <summary>
        /// Throws if either code is null, before any lookup is built. The pair is matched as one
        /// joined string: mcDrgeFit with NWP_BEND becomes mcDrgeFitNWP_BEND and finds pcsElbow,
        /// while mcPipeSeg with an empty service function becomes mcPipeSeg and finds pcpPipe.
        /// </summary>
        public bool GetPartClassId(string entityTypeId, string serviceFunctionId, out PartClassId partClassId)
        {
            if (entityTypeId == null || serviceFunctionId == null)
            {
                throw new System.ArgumentNullException("argument is null");
            }

            if (_mc3ClassLookup == null)
            {
                _mc3ClassLookup = this.ToLookup(x => x.EntityTypeId + x.ServiceFunctionId);
            }

            // When two rows share a code pair, the first one added wins. PNP_COM with mcPipeCom
            // belongs to both pcpOtherComponent and pcpRadiatorCoupling, and this returns
            // pcpOtherComponent.
            var productClassItem = _mc3ClassLookup[entityTypeId + serviceFunctionId].FirstOrDefault();
            if (productClassItem == null)
            {
                partClassId = PartClassId.pcNone;
                return false;
            }

            partClassId = productClassItem.PartClassId;
            return true;
        }

        /// <summary>
        /// Private, so Instance is the only way to get a table.
        /// </summary>
        private ProductClassMap()
        {
            Init();
        }

        /// <summary>
        /// Rows are grouped by duct, pipe and drainage. Fitting codes such as NWP_BEND repeat
        /// across the groups, so only the entity type code tells the domains apart in a
        /// reverse lookup. Segment rows carry an empty service function code, which leaves their
        /// entity type code alone as the reverse key.
        /// </summary>
        private void Init()
        {
            //TORLENIX.Ventilation.Duct, TORLENIX.Ventilation.Fitting, TORLENIX.Ventilation.Terminal, TORLENIX.Ventilation.Component
            this.Add(new ProductClassItem(PartClassId.pcdDuct, "", "mcVentSeg"));
            this.Add(new ProductClassItem(PartClassId.pcdElbow, "NWP_BEND", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdUnion, "NWP_JOINT", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdReducer, "NWP_REDU", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdPlug, "NWP_PLUG", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdTbranch, "NWP_BRT", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdXbranch, "NWP_BRX", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdTap, "NWP_TAP", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdYbranch, "NWP_BRY", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdSpart, "NWP_S", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdNbranch, "NWP_BRN", "mcVentFit"));
            this.Add(new ProductClassItem(PartClassId.pcdAirSupplyDevice, "VENT_ATS", "mcVentTrm"));
            this.Add(new ProductClassItem(PartClassId.pcdAirExctractDevice, "VENT_ATE", "mcVentTrm"));
            this.Add(new ProductClassItem(PartClassId.pcdAirOutdoorSupplyDevice, "VENT_ATOS", "mcVentTrm"));
            this.Add(new ProductClassItem(PartClassId.pcdAirOutdoorExhaustDevice, "VENT_ATOE", "mcVentTrm"));
            this.Add(new ProductClassItem(PartClassId.pcdAirFlowDamper, "VENT_QVD", "mcVentCom"));
            this.Add(new ProductClassItem(PartClassId.pcdAirFireDamper, "VENT_FID", "mcVentCom"));
            this.Add(new ProductClassItem(PartClassId.pcdAirSoundDamper, "VENT_SAT", "mcVentCom"));
            this.Add(new ProductClassItem(PartClassId.pcdAirOtherComponent, "VENT_COM", "mcVentCom"));
            this.Add(new ProductClassItem(PartClassId.pcdCleaningCover, "VENT_CC", "mcVentCom"));
            this.Add(new ProductClassItem(PartClassId.pcdFan, "VENT_AHU", "mcAHU"));
            this.Add(new ProductClassItem(PartClassId.pcxCoolingBeam, "BS_CBT", "mcClimateBeam"));
            this.Add(new ProductClassItem(PartClassId.pcxFanCoilUnit, "BS_FCU", "mcFCU"));

            //TORLENIX.Piping.Pipe, TORLENIX.Piping.Fitting, TORLENIX.Piping.Terminal, TORLENIX.Piping.Component
            this.Add(new ProductClassItem(PartClassId.pcpPipe, "", "mcPipeSeg"));
            this.Add(new ProductClassItem(PartClassId.pcpElbow, "NWP_BEND", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpUnion, "NWP_JOINT", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpReducer, "NWP_REDU", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpPlug, "NWP_PLUG", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpTbranch, "NWP_BRT", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpXbranch, "NWP_BRX", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpTap, "NWP_TAP", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpYbranch, "NWP_BRY", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpNbranch, "NWP_BRN", "mcPipeFit"));
            this.Add(new ProductClassItem(PartClassId.pcpHeatRadiator, "PNP_HRD", "mcPipeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcpWaterRadiator, "PNP_WRD", "mcPipeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcpFloorHeating, "PNP_FHC", "mcPipeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcpOtherDevice, "PNP_HTD", "mcPipeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcpWaterPoint, "PNP_WSP", "mcPipeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcpTank, "PNP_ETK", "mcPipeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcgasDevice, "PNP_GAD", "mcPipeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcpSprinkler, "PNP_SPD", "mcPipeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcpZoneValve, "PNP_ZV", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpRadiatorValve, "PNP_RV", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpStopValve, "PNP_SV", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpThreewayValve, "PNP_3V", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpMixingValve, "PNP_MV", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpVenturiValve, "PNP_VV", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpGasValve, "PNP_GV", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpOtherValve, "PNP_V", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpPump, "PNP_PMP", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpWaterHeater, "PNP_WHE", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcgasComponent, "PNP_GCO", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpOtherComponent, "PNP_COM", "mcPipeCom"));
            this.Add(new ProductClassItem(PartClassId.pcpRadiatorCoupling, "PNP_COM", "mcPipeCom"));
            // Manifold, shunt station and sub station each get a service function code of their
            // own instead of mcPipeCom, so each has a reverse key of its own.
            this.Add(new ProductClassItem(PartClassId.pcpManifold, "PNP_MFD", "mcPipeMfd"));
            this.Add(new ProductClassItem(PartClassId.pcpShuntStation, "PNP_SHS", "mcPipeShunt"));
            this.Add(new ProductClassItem(PartClassId.pcpSubStation, "PNP_HCU", "mcHCU"));

            //TORLENIX.DrainageSewage.Pipe, TORLENIX.DrainageSewage.Fitting, TORLENIX.DrainageSewage.Terminal, TORLENIX.DrainageSewage.Componen
            this.Add(new ProductClassItem(PartClassId.pcsPipe, "", "mcDrgeSeg"));
            this.Add(new ProductClassItem(PartClassId.pcsElbow, "NWP_BEND", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsUnion, "NWP_JOINT", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsReducer, "NWP_REDU", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsPlug, "NWP_PLUG", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsTbranch, "NWP_BRT", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsXbranch, "NWP_BRX", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsTap, "NWP_TAP", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsYbranch, "NWP_BRY", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsNbranch, "NWP_BRN", "mcDrgeFit"));
            this.Add(new ProductClassItem(PartClassId.pcsSewerPoint, "DNP_DP", "mcDrgeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcsOtherDevice, "DNP_OD", "mcDrgeTrm"));
            this.Add(new ProductClassItem(PartClassId.pcsSewerComponent, "DNP_COM", "mcDrgeCom"));
        }
    }
}
