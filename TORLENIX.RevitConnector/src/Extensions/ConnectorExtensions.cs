/*
 * Reads, compares and writes the size and direction of Revit MEP connectors, and follows
 * connections from one connector to the connectors and elements on the other side. Size setters
 * check the profile shape first, and CopySize sends each shape to the matching setter.
 * NeighbourConnector and NeighbourConnectors walk a connector's AllRefs and keep only End or Curve
 * connectors owned by another element. NextConnectorInDirection uses NeighbourConnector and
 * Direction to step along a run of connected elements. The size writers and AllRefs walks work on
 * the live Revit connector objects.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace TORLENIX.RevitConnector.Extensions;

public static class ConnectorExtensions
{
    /// <summary>
    /// The connector points along the Z axis of its own coordinate system, so two joined connectors
    /// normally face opposite ways.
    /// </summary>
    public static XYZ Direction(this Connector connector)
    {
        return connector.CoordinateSystem.BasisZ;
    }

    /// <summary>
    /// Works only on round connectors; rectangular and other shapes are rejected before anything is
    /// written.
    /// </summary>
    public static void SetSize(this Connector connector, double radius)
    {
        if (connector == null)
        {
            throw new ArgumentNullException(nameof(connector));
        }

        if (connector.Shape != ConnectorProfileType.Round)
        {
            throw new ArgumentException("Connector is not round", nameof(connector));
        }

        // The thread's culture is en-US only while the size is written, and the finally block puts
        // the caller's culture back even if the setter throws.
        var currentThread = Thread.CurrentThread;
        var culure = currentThread.CurrentCulture;
        try
        {
            currentThread.CurrentCulture = new CultureInfo("en-US");
            connector.Radius = radius;
        }
        finally
        {
            currentThread.CurrentCulture = culure;
        }
    }

    /// <summary>
    /// Only Round is rejected here, so any other profile shape reaches the Width and Height
    /// setters.
    /// </summary>
    public static void SetSize(this Connector connector, double width, double height)
    {
        if (connector == null)
        {
            throw new ArgumentNullException(nameof(connector));
        }

        if (connector.Shape == ConnectorProfileType.Round)
        {
            throw new ArgumentException("Connector is not rectangular", nameof(connector));
        }

        var currentThread = Thread.CurrentThread;
        var culure = currentThread.CurrentCulture;
        try
        {
            currentThread.CurrentCulture = new CultureInfo("en-US");
            connector.Width = width;
            connector.Height = height;
        }
        finally
        {
            currentThread.CurrentCulture = culure;
        }
    }


    /// <summary>
    /// Both connectors must have the same profile shape, and the source's size is written through
    /// the matching SetSize overload, so the culture handling applies here too.
    /// </summary>
    public static void CopySize(this Connector connector, Connector source)
    {
        if (connector == null)
        {
            throw new ArgumentNullException(nameof(connector));
        }

        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (connector.Shape != source.Shape)
        {
            throw new ArgumentException("Connector shapes do not match", nameof(source));
        }

        if (source.Shape == ConnectorProfileType.Round)
        {
            connector.SetSize(source.Radius);
        }
        else
        {
            connector.SetSize(source.Width, source.Height);
        }
    }

    /// <summary>
    /// Crosses to the connected element and returns that element's other end connector that faces
    /// the given direction, or null if nothing is connected or no connector matches.
    /// </summary>
    public static Connector NextConnectorInDirection(this Connector connector, XYZ direction)
    {
        var neighbour = connector.NeighbourConnector();
        if (neighbour == null)
        {
            return null;
        }

        foreach (var connectorSet in neighbour.Owner.EndConnectors())
        {
            // Skips the connector we arrived through, which normally faces back toward the start
            // connector.
            if (connectorSet.Id == neighbour.Id)
            {
                continue;
            }

            var neighbourDirection = Direction(connectorSet);
            // IsAlmostEqualTo compares within Revit's tolerance and takes the sign into account,
            // so a connector facing the opposite way does not match.
            if (neighbourDirection.IsAlmostEqualTo(direction))
            {
                return connectorSet;
            }
        }

        return null;
    }

    /// <summary>
    /// Connectors must share domain and shape, and sizes are compared exactly with no tolerance.
    /// </summary>
    public static bool SizeEquals(this Connector connector, Connector otherConnector)
    {
        if (connector.Domain != otherConnector.Domain)
        {
            return false;
        }

        if (connector.Shape != otherConnector.Shape)
        {
            return false;
        }

        if (connector.Shape == ConnectorProfileType.Round)
        {
            return connector.Radius == otherConnector.Radius;
        }

        // A rectangle may match when it is turned a quarter turn, so 0.5 × 0.3 equals 0.3 × 0.5.
        return connector.Width == otherConnector.Width &&
               connector.Height == otherConnector.Height
               || // Check cross both dimensions
               (connector.Width == otherConnector.Height &&
                connector.Height == otherConnector.Width);
    }

    /// <summary>
    /// Converts the port size from the given unit into Revit internal units and compares it with a
    /// tolerance of 0.001.
    /// </summary>
    public static bool SizeEquals(this Connector connector, PortSize portSize, ForgeTypeId unitTypeId)
    {
        if (portSize == null)
        {
            throw new ArgumentNullException(nameof(portSize));
        }

        if (unitTypeId == null)
        {
            throw new ArgumentNullException(nameof(unitTypeId));
        }

        if (connector.Shape == ConnectorProfileType.Round)
        {
            if (!portSize.IsRound)
            {
                return false;
            }

            // The port gives a diameter, so it is halved before conversion. For example, a
            // diameter of 100 millimetres becomes a radius of 50 mm, about 0.164 internal units.
            var radiusInInternalUnits = UnitUtils.ConvertToInternalUnits((double)portSize.Diameter.Value / 2, unitTypeId);
            var result = Math.Abs(connector.Radius - radiusInInternalUnits) < 0.001d;

            return result;
        }

        if (connector.Shape == ConnectorProfileType.Rectangular)
        {
            if (!portSize.IsRectangular)
            {
                return false;
            }

            var actualWidthInIntUnits = UnitUtils.ConvertToInternalUnits((double)portSize.Width.Value, unitTypeId);
            var actualHeightInIntUnits = UnitUtils.ConvertToInternalUnits((double)portSize.Height.Value, unitTypeId);
            // Unlike the connector-to-connector overload, width and height are not tried swapped
            // here.
            var result = Math.Abs(connector.Width - actualWidthInIntUnits) < 0.001d &&
                         Math.Abs(connector.Height - actualHeightInIntUnits) < 0.001d;
            return result;
        }

        // Shapes other than round and rectangular never match a port size.
        return false;
    }

    /// <summary>
    /// Returns the first End or Curve connector of another element in AllRefs, or null when nothing
    /// is connected.
    /// </summary>
    public static Connector NeighbourConnector(this Connector connector)
    {
        try
        {
            foreach (Connector connectorSetRef in connector.AllRefs)
            {
                // AllRefs can include connectors of the same element, and these are not
                // neighbours.
                if (connector.Owner.Id == connectorSetRef.Owner.Id)
                {
                    continue;
                }

                if (connectorSetRef.ConnectorType == ConnectorType.End ||
                    connectorSetRef.ConnectorType == ConnectorType.Curve)
                {
                    return connectorSetRef;
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.ArgumentNullException)
        {
            // If Revit throws its own ArgumentNullException while the references are read, the
            // result is treated as "no neighbour".
            return null;
        }

        return null;
    }

    public static Element NeighbourElement(this Connector connector)
    {
        return connector.NeighbourConnector()?.Owner;
    }

    /// <summary>
    /// Collects every End or Curve connector of other elements, not just the first one. The result
    /// is an empty list when nothing is connected and null only when Revit throws
    /// ArgumentNullException.
    /// </summary>
    public static List<Connector> NeighbourConnectors(this Connector connector)
    {
        try
        {
            var connectors = new List<Connector>();
            foreach (Connector connectorSetRef in connector.AllRefs)
            {
                if (connector.Owner.Id == connectorSetRef.Owner.Id)
                {
                    continue;
                }

                if (connectorSetRef.ConnectorType == ConnectorType.End ||
                    connectorSetRef.ConnectorType == ConnectorType.Curve)
                {
                    connectors.Add(connectorSetRef);
                }
            }

            return connectors;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentNullException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps each neighbour connector to its owner, so one element can appear more than once. A null
    /// from NeighbourConnectors is passed on as null.
    /// </summary>
    public static List<Element> NeighbourElements(this Connector connector)
    {
        var connectors = connector.NeighbourConnectors();
        if (connectors != null)
        {
            var elements = new List<Element>();
            foreach (var connector1 in connectors)
            {
                elements.Add(connector1.Owner);
            }

            return elements;
        }

        return null;
    }
}
