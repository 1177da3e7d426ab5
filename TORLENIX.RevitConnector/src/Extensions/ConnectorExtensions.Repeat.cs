using System;
using System.Diagnostics.CodeAnalysis;
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Utils;
using ConnectorType = Autodesk.Revit.DB.ConnectorType;
using Domain = Autodesk.Revit.DB.Domain;

namespace TORLENIX.RevitConnector.Extensions
{
    /// <summary>
    /// Extension methods for <see cref="Connector"/>
    /// </summary>
    public static class ConnectorExtensions
    {
        /// <summary>
        /// Metod that compare the sise of one connector whith an another
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="otherConnector"></param>
        /// <returns>
        /// True if the two connectors is the same size, otherwise false
        /// </returns>
        public static bool SizeEquals(this Connector connector, Connector otherConnector)
        {

            // Connectors from different domains never count as equal in size, even when their
            // dimensions match.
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
                // Compared with exact equality, so tiny floating point differences give false; the
                // PortSize overload uses a tolerance instead.
                return connector.Radius == otherConnector.Radius;
            }

            return connector.Width == otherConnector.Width && connector.Height == otherConnector.Height;
        }

        /// <summary>
        /// Compares a connector with a port size given in unitTypeId; both sides are compared in
        /// Revit internal units.
        /// </summary>
        public static bool SizeEquals(this Connector connector, PortSize portSize, ForgeTypeId unitTypeId)
        {
            if(portSize == null)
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

                // The diameter is halved before conversion so it can be compared with Radius; e.g.
                // 200 mm gives a 100 mm radius.
                var connectorPortDiameter = UnitUtils.ConvertToInternalUnits((double)portSize.Diameter!.Value / 2, unitTypeId);
                // 0.001 is in internal units (feet), about 0.3 mm.
                var result = System.Math.Abs(connector.Radius - connectorPortDiameter) < 0.001;
                return result;
            }

            if (connector.Shape == ConnectorProfileType.Rectangular)
            {
                if (!portSize.IsRectangular)
                {
                    return false;
                }

                var width = UnitUtils.ConvertToInternalUnits((double)portSize.Width!.Value, unitTypeId);
                var height = UnitUtils.ConvertToInternalUnits((double)portSize.Height!.Value, unitTypeId);
                var result = System.Math.Abs(connector.Width - width) < 0.001 && System.Math.Abs(connector.Height - height) < 0.001;
                return result;
            }

            // Shapes other than round or rectangular, such as oval, never match.
            return false;
        }


        /// <summary>
        /// Return the neighbour conneton to the supplied connector, if there is one.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("ReSharper", "PossibleUnintendedLinearSearchInSet")]
        public static Connector NeighbourConnector(this Connector connector)
        {
            try
            {
                // AllRefs also holds connectors on the same element; those are skipped so only a
                // neighbouring element is returned.
                foreach (Connector connectorRef in connector.AllRefs)
                {
                    if (connector.Owner.Id != connectorRef.Owner.Id)
                    {
                        // Only End and Curve connectors count as neighbours; logical references
                        // are ignored.
                        if (connectorRef.ConnectorType == ConnectorType.End || connectorRef.ConnectorType == ConnectorType.Curve)
                        {
                            return connectorRef;
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentNullException)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Get the neighbour element linked to the connector, if there is one.
        /// </summary>
        /// <returns>
        /// The element that connects to the connectr.
        /// If there is no element, null is returned
        /// </returns>
        public static Element NeighbourElement(this Connector connector)
        {
            Connector neighbourConnector = NeighbourConnector(connector);
            if(neighbourConnector != null)
            {
                return neighbourConnector.Owner;
            }

            return null;
        }
    }
}
