using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Autodesk.Revit.DB;
using ConnectorType = Autodesk.Revit.DB.ConnectorType;
using Domain = Autodesk.Revit.DB.Domain;

namespace TORLENIX.RevitConnector.Extensions
{
    /// <summary>
    /// Extension methods for <see cref="ConnectorSet"/>
    /// </summary>
    public static class ConnectorSetExtensions
    {
        /// <summary>
        /// Get all Connectors for mechanical systems.
        /// </summary>
        /// <param name="connectorSet">The connector Set</param>
        /// <returns>
        /// A list of connectors for mechanical systems.
        /// </returns>
        public static List<Connector> ConnectorsMechanical(this ConnectorSet connectorSet)
        {
            // Keeps End and Curve connectors in the HVAC and piping domains, sorted by Id so the
            // order is the same on every call.
            if (connectorSet == null) throw new ArgumentNullException(nameof(connectorSet));
            return connectorSet.Cast<Connector>()
                .Where(c => (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve) && (c.Domain == Domain.DomainHvac || c.Domain == Domain.DomainPiping))
                .OrderBy(c => c.Id)
                .ToList();
        }

        /// <summary>
        /// Gets all Endconnectors for <Parameter name="connectorSet"/> for any of the specified <Parameter name="domains"/>.
        /// </summary>
        /// <param name="connectorSet">The connector Set</param>
        /// <param name="domains">The domains</param>
        /// <returns>
        /// A list of connectors for the specified domains where the network join is found, sorted by Id.
        /// </returns>
        public static List<Connector> EndConnectors(this ConnectorSet connectorSet, List<Domain> domains)
        {
            if (connectorSet == null) throw new ArgumentNullException(nameof(connectorSet));
            // Returns an empty list when domains is empty; a null domains list throws when the
            // list is enumerated.
            return connectorSet.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End && domains.Contains(c.Domain))
                .OrderBy(c => c.Id)
                .ToList();
        }

        /// <summary>
        /// Gets all Endconnectors of the <Parameter name="connectorSet"/> with the specified<Parameter name="domain"/>,
        /// if no domain is specified all Endconnectors will be returned.
        /// </summary>
        /// <param name="connectorSet">The connector Set</param>
        /// <param name="domain">The domain</param>
        /// <returns>
        /// A list of connectors where the network join is found, sorted by Id.
        /// </returns>
        public static List<Connector> EndConnectors(this ConnectorSet connectorSet, Domain domain = Domain.DomainUndefined)
        {
            if (connectorSet == null) throw new ArgumentNullException(nameof(connectorSet));
            // DomainUndefined means no domain filter, so connectors that really are undefined
            // cannot be picked out alone.
            if (domain != Domain.DomainUndefined)
            {
                return connectorSet.Cast<Connector>()
                    .Where(c => c.ConnectorType == ConnectorType.End && c.Domain == domain)
                    .OrderBy(c => c.Id)
                    .ToList();
            }

            return connectorSet.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End)
                .OrderBy(c => c.Id)
                .ToList();
        }

        /// <summary>
        /// Get the endconnectors for mechanical Domains, if any
        /// </summary>
        /// <param name="connectorSet">The connector Set</param>
        /// <returns>
        /// A list of mechanical connectors where the network join is found, sorted by id.
        /// </returns>
        public static List<Connector> EndConnectorsMechanical(this ConnectorSet connectorSet)
        {
            return EndConnectors(connectorSet, new List<Domain>() { Domain.DomainHvac, Domain.DomainPiping });
        }

        /// <summary>
        /// Get the overlilapping connectors linked to a <Parameter name="otherConnectorSet"/> with a surpplied <see cref="ConnectorSet"/>
        /// </summary>
        /// <param name="connectorSet">The connector Set</param>
        /// <param name="otherConnectorSet">The other Connector set</param>
        /// <returns>
        /// If overlapp connector is found => Tuple representing the to connectors,
        /// else null.
        /// </returns>
        public static (Connector connector, Connector otherConnector)? OverlappingConnectors(this ConnectorSet connectorSet, ConnectorSet otherConnectorSet)
        {
            if (connectorSet == null) throw new ArgumentNullException(nameof(connectorSet));
            if (otherConnectorSet == null) throw new ArgumentNullException(nameof(otherConnectorSet));

            // Only End connectors are compared, of any domain.
            var connectors = EndConnectors(connectorSet);
            var otherConnectors = EndConnectors(otherConnectorSet);

            foreach (Connector connector in connectors)
            {
                foreach (Connector otherConnector in otherConnectors)
                {
                    // Returns the first pair, in Id order, whose origins lie within 0.001 internal
                    // units (about 0.3 mm) in the same domain.
                    if(connector.Domain == otherConnector.Domain && connector.Origin.DistanceTo(otherConnector.Origin) < 0.001)
                    {
                        return (connector, otherConnector);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get a list of elements conneted to the <Parameter name="connectorSet"/> ConnectorSet.
        /// </summary>
        /// <param name="connectorSet">The connector Set</param>
        /// <returns>
        /// A list of elements connected.
        /// </returns>
        public static List<Element> NeighbourElementsMechanical(this ConnectorSet connectorSet)
        {
            if (connectorSet == null) throw new ArgumentNullException(nameof(connectorSet));


            // An element joined at more than one connector is added once for each, so duplicates
            // are possible.
            var elements = new List<Element>();
            IList<Connector> connectors = ConnectorsMechanical(connectorSet);
            foreach (Connector connector in connectors)
            {
                var element = connector.NeighbourElement();
                if (element != null)
                {
                    elements.Add(element);
                }
            }

            return elements;
        }

    }
}
