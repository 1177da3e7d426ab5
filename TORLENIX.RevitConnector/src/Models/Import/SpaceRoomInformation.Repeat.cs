/*
 * Flattens an imported space object into plain fields that are compared with Revit spaces. The
 * constructor takes the guid from EntityId and reads a fixed list of property set ids, using the
 * first set found for each id. A missing set leaves its fields at 0 or empty. Sets read later
 * overwrite values from earlier ones.
 */
using TORLENIX.QuariLia.ApiClient.Model.Common;
using System;
using System.Linq;
using System.Text.Json;
using TORLENIX.RevitConnector.Models.Geometry;

namespace TORLENIX.RevitConnector.Models.Import
{
    public class SpaceRoomInformation
    {
        public double roomHeight_m;
        public double specifiedSupplyAirflowTORLENIX;
        public double specifiedReturnAirflowTORLENIX;
        public double specifiedNumberOfPeople;
        public double specifiedCoolingPower;
        public double specifiedHeatingPower;
        public double specifiedHeatingTemperature;
        public double specifiedCoolingTemperature;
        /// <summary>
        /// Read from the property set and converted from square metres when matching imported
        /// records to model spaces by area.
        /// </summary>
        public double area_m2;
        public double spaceArea_m2;
        public string guid = string.Empty;
        public string name = string.Empty;
        public string number = string.Empty;
        public string specifiedSupplyServiceArea = string.Empty;
        public string specifiedReturnServiceArea = string.Empty;
        public string specifiedHeatingServiceArea = string.Empty;
        public string specifiedCoolingServiceArea = string.Empty;
        public string specifiedSpaceType = string.Empty;
        public string supplyServiceAreaColor = string.Empty;
        public string returnServiceAreaColor = string.Empty;
        public string heatingServiceAreaColor = string.Empty;
        public string coolingServiceAreaColor = string.Empty;
        public McSpace mcSpace;
        /// <summary>
        /// Compared with a Revit space's UniqueId by FindMathcingRoom; nothing in this class sets
        /// it.
        /// </summary>
        public string spaceIdForMapping = string.Empty;

        public SpaceRoomInformation(McSpace mcSpace)
        {
            this.mcSpace = mcSpace;
            guid = mcSpace.EntityId;
            ReadPropertySets(mcSpace);
        }

        /// <summary>
        /// Property set ids are compared with plain string Equals, which is case-sensitive. Absent
        /// string values fall back to empty strings.
        /// </summary>
        public void ReadPropertySets(McSpace mcSpace)
        {
            McPropertySet? pset = mcSpace.Psets.Where(x => x.PSetId.Equals("ARC_BSD")).FirstOrDefault();
            if (pset != null)
            {
                number = pset.GetPropertyValue<string>("spaceCode") ?? string.Empty;
                name = pset.GetPropertyValue<string>("spaceDesc") ?? string.Empty;
                area_m2 = pset.GetPropertyValue<double>("Afloor_m2");
                roomHeight_m = pset.GetPropertyValue<double>("roomHeight_m");
            }

            pset = mcSpace.Psets.Where(x => x.PSetId.Equals("1410")).FirstOrDefault();
            if (pset != null)
            {
                specifiedSupplyAirflowTORLENIX = pset.GetPropertyValue<double>("qvAirS_ls");
                specifiedReturnAirflowTORLENIX = pset.GetPropertyValue<double>("qvAirE_ls");
            }

            pset = mcSpace.Psets.Where(x => x.PSetId.Equals("1408")).FirstOrDefault();
            if (pset != null)
            {
                specifiedNumberOfPeople = pset.GetPropertyValue<double>("nPersonDsg");
            }
            pset = mcSpace.Psets.Where(x => x.PSetId.Equals("1412")).FirstOrDefault();
            if (pset != null)
            {
                specifiedCoolingPower = pset.GetPropertyValue<double>("PCool_W");
            }
            pset = mcSpace.Psets.Where(x => x.PSetId.Equals("1414")).FirstOrDefault();
            if (pset != null)
            {
                specifiedHeatingPower = pset.GetPropertyValue<double>("PHeat_W");
            }
            // When present, these sets overwrite the heating and cooling powers already read from
            // "1414" and "1412".
            pset = mcSpace.Psets.Where(x => x.PSetId.Equals("ESBO_HR")).FirstOrDefault();
            if (pset != null)
            {
                specifiedHeatingPower = pset.GetPropertyValue<double>("PHeatDevs_W");
                specifiedHeatingTemperature = pset.GetPropertyValue<double>("TSpHeat_C");
            }
            pset = mcSpace.Psets.Where(x => x.PSetId.Equals("ESBO_CR")).FirstOrDefault();
            if (pset != null)
            {
                specifiedCoolingPower = pset.GetPropertyValue<double>("PCoolDevs_W");
                specifiedCoolingTemperature = pset.GetPropertyValue<double>("TSpCool_C");
            }
        }
    }
}
