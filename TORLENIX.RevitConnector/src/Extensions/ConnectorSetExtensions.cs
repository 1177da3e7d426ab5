/*
 * Filters a ConnectorSet down to End and Curve connectors, optionally by domain, and always
 * returns them ordered by Id so repeated calls give the same order. Higher-level helpers build on
 * these lists: they find two end connectors facing opposite ways, match connectors of two sets
 * that sit at the same point, and collect the elements connected to mechanical or electrical
 * connectors through the Connector extensions.
 */
using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Extensions;

public static class ConnectorSetExtensions
{
    /// <summary>
    /// Domain.DomainUndefined is treated as "any domain", not as a filter for connectors whose
    /// domain is undefined.
    /// </summary>
    public static List<Connector> Connectors(this ConnectorSet connectorSet, Domain domain = Domain.DomainUndefined)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }

        if (domain == Domain.DomainUndefined)
        {
            return connectorSet.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve)
                .OrderBy(c => c.Id)
                .ToList();
        }

        return connectorSet.Cast<Connector>()
            .Where(c => (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve) &&
                        c.Domain == domain)
            .OrderBy(c => c.Id)
            .ToList();
    }

    /// <summary>
    /// A null or empty domain list means no domain filter. Otherwise a connector is kept when its
    /// domain is in the list.
    /// </summary>
    public static List<Connector> Connectors(this ConnectorSet connectorSet, List<Domain> domains)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }


        if (domains != null && domains.Count > 0)
        {
            return connectorSet.Cast<Connector>()
                .Where(c => (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve) &&
                            domains.Contains(c.Domain))
                .OrderBy(c => c.Id)
                .ToList();
        }

        return connectorSet.Cast<Connector>()
            .Where(c => c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve)
            .OrderBy(c => c.Id)
            .ToList();
    }

    /// <summary>
    /// End and Curve connectors in the HVAC and piping domains, ordered by Id.
    /// </summary>
    public static List<Connector> ConnectorsMechanical(this ConnectorSet connectorSet)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }

        return connectorSet.Cast<Connector>()
            .Where(c => (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve) &&
                        (c.Domain == Domain.DomainHvac || c.Domain == Domain.DomainPiping))
            .OrderBy(c => c.Id)
            .ToList();
    }


    /// <summary>
    /// Keeps only End connectors, so Curve connectors are always left out, unlike Connectors.
    /// </summary>
    public static List<Connector> EndConnectors(this ConnectorSet connectorSet, List<Domain> domains)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }


        return connectorSet.Cast<Connector>()
            .Where(c => (c.ConnectorType == ConnectorType.End && domains.Contains(c.Domain)))
            .OrderBy(c => c.Id)
            .ToList();
    }


    /// <summary>
    /// Calling EndConnectors() with no argument uses this overload with DomainUndefined, which
    /// returns every End connector whatever its domain.
    /// </summary>
    public static List<Connector> EndConnectors(this ConnectorSet connectorSet, Domain domain = Domain.DomainUndefined)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }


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
    /// HVAC and piping end connectors together, ordered by Id.
    /// </summary>
    public static List<Connector> EndConnectorsMechanical(this ConnectorSet connectorSet)
    {
        return EndConnectors(connectorSet, new List<Domain>() { Domain.DomainHvac, Domain.DomainPiping });
    }

    public static List<Connector> EndConnectorsElectrical(this ConnectorSet connectorSet)
    {
        return EndConnectors(connectorSet, new List<Domain>() { Domain.DomainElectrical });
    }

    /// <summary>
    /// Returns the first pair of end connectors whose directions point opposite ways, or an empty
    /// list when there is no such pair.
    /// </summary>
    public static List<Connector> OppositeDirectionEndConnectors(this ConnectorSet connectorSet)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }

        var connectors = connectorSet.EndConnectors();

        // Skalarprodukt of directions is dot-1 for opposite directions
        for (var i = 0; i < connectors.Count; i++)
        {
            // Each unordered pair is checked once, and pairs come in Id order, so the earliest
            // qualifying pair wins.
            for (var j = i + 1; j < connectors.Count; j++)
            {
                var direction1 = connectors[i].Direction();
                var direction2 = connectors[j].Direction();

                // For unit directions that point opposite ways, the dot product is -1. For
                // example, (0,0,1)·(0,0,-1) = -1, and -1 + 1 = 0, which is below 0.001.
                if (Math.Abs(direction1.DotProduct(direction2) + 1) < 0.001)
                {
                    return new List<Connector>() { connectors[i], connectors[j] };
                }
            }
        }

        return new List<Connector>();
    }

    /// <summary>
    /// Finds the first pair of end connectors, one from each set, in the same domain and with
    /// origins less than 0.001 internal units apart. Returns null when there is no such pair.
    /// </summary>
    public static (Connector, Connector)? OverlappingConnectors(this ConnectorSet connectorSet,
        ConnectorSet otherConnectorSet)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }

        if (otherConnectorSet == null)
        {
            throw new ArgumentNullException(nameof(otherConnectorSet));
        }


        var connectors = connectorSet.EndConnectors();
        var otherConnectors = otherConnectorSet.EndConnectors();

        foreach (var connector in connectors)
        {
            foreach (var otherConnector in otherConnectors)
            {
                if (connector.Domain == otherConnector.Domain &&
                    connector.Origin.DistanceTo(otherConnector.Origin) < 0.001)
                {
                    return (connector, otherConnector);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Takes at most one neighbour per HVAC or piping End or Curve connector, using the first match
    /// from NeighbourConnector. The same element can appear more than once.
    /// </summary>
    public static List<Element> NeighbourElementsMechanical(this ConnectorSet connectorSet)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }

        var elements = new List<Element>();
        foreach (var connector in connectorSet.Connectors(new List<Domain>() { Domain.DomainHvac, Domain.DomainPiping }))
        {
            var neighbour = connector.NeighbourElement();
            if (neighbour != null)
            {
                elements.Add(neighbour);
            }
        }

        return elements;
    }

    /// <summary>
    /// For each electrical End or Curve connector, every connected element is added, because one
    /// electrical connector can reference several others. Duplicates are kept.
    /// </summary>
    public static List<Element> NeighbourElementsElectrical(this ConnectorSet connectorSet)
    {
        if (connectorSet == null)
        {
            throw new ArgumentNullException(nameof(connectorSet));
        }

        var elements = new List<Element>();
        foreach (var connector in connectorSet.Connectors(Domain.DomainElectrical))
        {
            var neighbours = connector.NeighbourElements();
            if (neighbours != null)
            {
                elements.AddRange(neighbours);
            }
        }

        return elements;
    }
}
