/*
 * Builds a space's requirements from an imported space object. The constructor takes the entity id
 * as guid and then reads comments and property sets. Each property set is found by its id, and
 * named values are copied into fields: name, number, area and height, then airflow, people,
 * cooling and heating power and setpoints, and main, standby and UPS electrical loads. The order
 * matters, because the per-area electrical terms need area_m2 from the first set, and the later
 * heating and cooling sets overwrite earlier power values.
 */
using TORLENIX.QuariLia.ApiClient.Model.Common;

namespace TORLENIX.RevitConnector.Models.Import
{
    public class SpaceRoomInformation
    {
        public string guid = string.Empty;

        public string name = string.Empty;
        public string number = string.Empty;
        public double roomHeight_m;
        public string comments = string.Empty;
        public double supplyAirflow;
        public double returnAirflow;
        public double numberOfPeople;

        public double coolingPower;
        public double heatingPower;

        public double heatingTemperature;
        public double coolingTemperature;

        public double elecLoadMain;
        public double elecLoadStandby;
        public double elecLoadUps;

        public double area_m2;

        /// <summary>
        /// The service-area and colour strings, and spaceIdForMapping, are never assigned in this
        /// class and keep their empty defaults until other code sets them.
        /// </summary>
        public string supplyServiceArea = string.Empty;
        public string returnServiceArea = string.Empty;
        public string heatingServiceArea = string.Empty;
        public string coolingServiceArea = string.Empty;

        public string mainServiceArea = string.Empty;
        public string standbyServiceArea = string.Empty;
        public string upsServiceArea = string.Empty;

        public string spaceType = string.Empty;

        public string supplyServiceAreaColor = string.Empty;
        public string returnServiceAreaColor = string.Empty;
        public string heatingServiceAreaColor = string.Empty;
        public string coolingServiceAreaColor = string.Empty;

        public string mainServiceAreaColor = string.Empty;
        public string standbyServiceAreaColor = string.Empty;
        public string upsServiceAreaColor = string.Empty;

        public McSpace mcSpace;
        /// <summary>
        /// Set by ReadProperties when comment text already exists and the space brings a non-empty
        /// first comment. The existing text is then kept unchanged.
        /// </summary>
        public bool errorCommentsMismatch = false;

        public string spaceIdForMapping = string.Empty;

        /// <summary>
        /// Reads properties right away, so comments is still empty here and the space's comments
        /// are always taken on first construction.
        /// </summary>
        public SpaceRoomInformation(McSpace mcSpace)
        {
            this.mcSpace = mcSpace;
            this.guid = mcSpace.EntityId;
            this.ReadProperties(mcSpace);
        }

        public void ReadProperties(McSpace mcSpace)
        {
            // When no comment text is held yet, all the space's comments are joined with newlines.
            // An empty comment list leaves the field empty. On a later call with text already
            // held, the new comments are not merged in; only the mismatch flag is raised.
            if (string.IsNullOrEmpty(this.comments))
            {
                if (mcSpace.Comments != null && mcSpace.Comments.Count > 0)
                {
                    this.comments = string.Join(Environment.NewLine, mcSpace.Comments);
                }
            }
            else if (!string.IsNullOrEmpty(mcSpace.Comments?.FirstOrDefault()))
            {
                this.errorCommentsMismatch = true;
            }

            // Only the first set with a matching id is used. A missing set leaves the fields at
            // their current values, which are the type defaults on first construction.
            McPropertySet? pSet = mcSpace.Psets.Where(x => x.PSetId.Equals("ARC_BSD")).FirstOrDefault();
            if (pSet != null)
            {
                // A missing text value becomes an empty string, so name and number are never null
                // after this set is read.
                this.number = pSet.GetPropertyValue<string>("spaceCode") ?? string.Empty;
                this.name = pSet.GetPropertyValue<string>("spaceDesc") ?? string.Empty;
                this.area_m2 = pSet.GetPropertyValue<double>("Afloor_m2");
                this.roomHeight_m = pSet.GetPropertyValue<double>("roomHeight_m");
            }

            pSet = mcSpace.Psets.Where(x => x.PSetId.Equals("1410")).FirstOrDefault();
            if (pSet != null)
            {
                this.supplyAirflow = pSet.GetPropertyValue<double>("qvAirS_ls");
                this.returnAirflow = pSet.GetPropertyValue<double>("qvAirE_ls");
            }

            pSet = mcSpace.Psets.Where(x => x.PSetId.Equals("1408")).FirstOrDefault();
            if (pSet != null)
            {
                this.numberOfPeople = pSet.GetPropertyValue<double>("nPersonDsg");
            }

            pSet = mcSpace.Psets.Where(x => x.PSetId.Equals("1412")).FirstOrDefault();
            if (pSet != null)
            {
                this.coolingPower = pSet.GetPropertyValue<double>("PCool_W");
            }

            pSet = mcSpace.Psets.Where(x => x.PSetId.Equals("1414")).FirstOrDefault();
            if (pSet != null)
            {
                this.heatingPower = pSet.GetPropertyValue<double>("PHeat_W");
            }

            pSet = mcSpace.Psets.Where(x => x.PSetId.Equals("1417")).FirstOrDefault();
            if (pSet != null)
            {
                // The first line assigns and the rest add, so a repeat call does not pile up on
                // the old total. Per-square-metre terms scale by area_m2: 10 W/m² of lights over
                // 20 m² adds 200 W. With no area set, those terms add 0.
                this.elecLoadMain = pSet.GetPropertyValue<double>("PEleEquips_W");
                this.elecLoadMain += pSet.GetPropertyValue<double>("PEleEquipsC_W");
                this.elecLoadMain += pSet.GetPropertyValue<double>("PEleHeating_W_m2") * this.area_m2;
                this.elecLoadMain += pSet.GetPropertyValue<double>("PEleLights_W_m2") * this.area_m2;
                this.elecLoadMain += pSet.GetPropertyValue<double>("PEleSockets_W_m2") * this.area_m2;

                this.elecLoadStandby = pSet.GetPropertyValue<double>("PEleSbyEquips_W");
                this.elecLoadStandby += pSet.GetPropertyValue<double>("PEleSbyEquipsC_W");
                this.elecLoadStandby += pSet.GetPropertyValue<double>("PEleSbyLights_W_m2") * this.area_m2;
                this.elecLoadStandby += pSet.GetPropertyValue<double>("PEleSbySockets_W_m2") * this.area_m2;

                this.elecLoadUps = pSet.GetPropertyValue<double>("PEleUpsEquips_W");
                this.elecLoadUps += pSet.GetPropertyValue<double>("PEleUpsEquipsC_W");
                this.elecLoadUps += pSet.GetPropertyValue<double>("PEleUpsLights_W_m2") * this.area_m2;
                this.elecLoadUps += pSet.GetPropertyValue<double>("PEleUpsSockets_W_m2") * this.area_m2;
            }

            pSet = mcSpace.Psets.Where(x => x.PSetId.Equals("ESBO_HR")).FirstOrDefault();
            if (pSet != null)
            {
                // Read after sets 1414 and 1412, so when these sets are present their device
                // powers replace the heating and cooling power read earlier.
                this.heatingPower = pSet.GetPropertyValue<double>("PHeatDevs_W");
                this.heatingTemperature = pSet.GetPropertyValue<double>("TSpHeat_C");
            }
            pSet = mcSpace.Psets.Where(x => x.PSetId.Equals("ESBO_CR")).FirstOrDefault();
            if (pSet != null)
            {
                this.coolingPower = pSet.GetPropertyValue<double>("PCoolDevs_W");
                this.coolingTemperature = pSet.GetPropertyValue<double>("TSpCool_C");
            }
        }
    }
}
