/*
 * Pairs the supply and return connectors of a coil with a heating, cooling or unknown type, and
 * tests whether a given connector belongs to that pair.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.QuariLia.ApiClient.Model.MEP;

namespace TORLENIX.RevitConnector.Models.MEP
{
    public class PipingCoil
    {
        public enum PipingCoilType
        {
            Unknown = 0,
            Heating = 1,
            Cooling = 2,
        }

        public PipingCoil(PipingCoilType coilType, Connector supplyConnector, Connector returnConnector)
        {
            CoilType = coilType;
            SupplyConnector = supplyConnector;
            ReturnConnector = returnConnector;
        }

        public PipingCoilType CoilType { get; set; }
        public Connector SupplyConnector { get; }
        public Connector ReturnConnector { get; }

        /// <summary>
        /// Matches only when the connector's owner has the same id as the supply connector's owner
        /// and its id equals the supply or return id; the return connector's owner is never
        /// compared.
        /// </summary>
        public bool Contains(Connector connector)
        {
            if (SupplyConnector.Owner.Id == connector.Owner.Id)
                if (SupplyConnector.Id == connector.Id || ReturnConnector.Id == connector.Id)
                    return true;
            return false;
        }
    }
}
