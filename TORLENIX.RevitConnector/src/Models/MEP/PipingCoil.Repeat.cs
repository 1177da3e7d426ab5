/*
 * Pairs a supply and a return connector with a coil kind so that code walking a piping network can
 * ask whether a given connector belongs to this coil. The connectors are fixed after construction,
 * while the coil kind can still be changed.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace TORLENIX.RevitConnector.Models.MEP;

/// <summary>
/// A type of piping system that is meant to connect a supply source to a sink device and from the sink device back to supply source
/// </summary>
public class PipingCoil
{
    /// <summary>
    /// Create new PipingCoil
    /// </summary>
    /// <param name="coilType">Type</param>
    /// <param name="supplyConnector">Supply connector object</param>
    /// <param name="returnConnector">Return connector object</param>
    public PipingCoil(PipingCoilType coilType, Connector supplyConnector, Connector returnConnector)
    {
        CoilType = coilType;
        SupplyConnector = supplyConnector;
        ReturnConnector = returnConnector;
    }

    /// <summary>
    /// Provides tell if the coil is Heating (hot) or Cooling (Chilled) or the coil type is unknown
    /// </summary>
    public PipingCoilType CoilType { get; set; }

    /// <summary>
    /// Supply line connector
    /// </summary>
    public Connector SupplyConnector { get; private set; }
    /// <summary>
    /// Return line connector
    /// </summary>
    public Connector ReturnConnector { get; private set; }
    /// <summary>
    /// Checks if contains a specific connector
    /// </summary>
    /// <param name="connector">Connector to check</param>
    /// <returns>True if found</returns>
    public bool Contains(Connector connector)
    {
        // Only the supply connector's owner is compared, then the id is matched against both
        // connectors; without the owner test, a connector with the same id on another element
        // would match.
        if (SupplyConnector.Owner.Id == connector.Owner.Id)
        {
            if (SupplyConnector.Id == connector.Id || ReturnConnector.Id == connector.Id)
                return true;
        }

        return false;
    }

    #region PipingCoilType

    /// <summary>
    /// Types of PipingCoil devices
    /// </summary>
    public enum PipingCoilType
    {
        Unknown, Heating, Cooling
    }

    #endregion
}
