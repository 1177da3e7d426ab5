/*
 * Contract for reading connection ports from MEP curves and from family instances used as
 * terminals, components, fittings or Ahus, and for reading a connector's service type id.
 */
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.MEP
{
    public interface IConnectionPortService
    {
        List<ConnectionPort> GetConnectionPortsOfMEPCurve( MEPCurve mepCurve );
        List<ConnectionPort> GetConnectionPortsOfTerminal( FamilyInstance terminal );
        List<ConnectionPort> GetConnectionPortsOfComponent( FamilyInstance component );
        /// <summary>
        /// Of these, only fittings also need a service function id.
        /// </summary>
        List<ConnectionPort> GetConnectionPortsOfFitting( FamilyInstance fitting, string serviceFuntionId );
        List<ConnectionPort> GetConnectionPortsOfAhu( FamilyInstance ahu );
        string GetConnectorServiceTypeId( Connector connector, bool isTerminal );
    }
}
