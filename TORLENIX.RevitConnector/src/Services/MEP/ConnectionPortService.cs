using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Utils.Comparers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.MEP
{
    /// <summary>
    /// Ports are given in the element's own frame, the one its exported position describes: the
    /// position point is the origin, X runs along its direction and Z along its up direction (Y = Z
    /// × X, as the riser import rebuilds it). Points and sizes are in millimetres, rounded to three
    /// decimals; the direction points out of the element.
    /// </summary>
    public class ConnectionPortService : IConnectionPortService
    {
        private readonly IRevitSystemService _revitSystemService;

        public ConnectionPortService(IRevitSystemService revitSystemService)
        {
            _revitSystemService = revitSystemService;
        }

        public List<ConnectionPort> GetConnectionPortsOfMEPCurve(MEPCurve mepCurve)
        {
            List<Connector> connectors = mepCurve.ConnectorManager.Connectors.EndConnectorsMechanical();
            if (connectors.Count == 0)
            {
                return new List<ConnectionPort>();
            }

            // The start connector (lowest Id) gives the segment's position: the run points against
            // its Z axis, and its negated Y axis is the up direction.
            Transform start = connectors[0].CoordinateSystem;
            return GetPorts(connectors, start.Origin, start.BasisZ.Negate(), start.BasisY.Negate());
        }

        public List<ConnectionPort> GetConnectionPortsOfTerminal(FamilyInstance terminal)
        {
            return GetInstancePorts(terminal, terminal.MEPModel?.ConnectorManager?.Connectors.EndConnectorsMechanical());
        }

        public List<ConnectionPort> GetConnectionPortsOfComponent(FamilyInstance component)
        {
            return GetInstancePorts(component, component.MEPModel?.ConnectorManager?.Connectors.EndConnectorsMechanical());
        }

        /// <summary>
        /// Connectors are ordered as for the fitting's position, and the service function picks the
        /// normal the same way, so the first port sits at the origin.
        /// </summary>
        public List<ConnectionPort> GetConnectionPortsOfFitting(FamilyInstance fitting, string serviceFuntionId)
        {
            List<Connector>? connectors = fitting.MEPModel?.ConnectorManager?.Connectors
                .Cast<Connector>()
                .Where(c => (c.Domain == Domain.DomainHvac || c.Domain == Domain.DomainPiping) && c.ConnectorType == ConnectorType.End)
                .OrderBy(c => c, new FittingConnectorComparer())
                .ToList();

            if (connectors == null || connectors.Count == 0)
            {
                return new List<ConnectionPort>();
            }

            XYZ first = connectors[0].CoordinateSystem.BasisZ;
            XYZ normal = connectors[0].CoordinateSystem.BasisY;
            switch (serviceFuntionId)
            {
                case "NWP_BEND":
                    normal = connectors[1].CoordinateSystem.BasisZ.CrossProduct(first).Normalize();
                    break;
                case "NWP_BRT":
                case "NWP_BRX":
                case "NWP_BRY":
                case "NWP_BRN":
                    Connector? side = connectors.Skip(1).FirstOrDefault(c => !c.CoordinateSystem.BasisZ.IsAlmostEqualTo(first.Negate()));
                    if (side != null)
                    {
                        normal = first.CrossProduct(side.CoordinateSystem.BasisZ).Normalize();
                    }
                    break;
            }

            return GetPorts(connectors, connectors[0].Origin, first.Negate(), normal);
        }

        /// <summary>
        /// Only the air connectors of a unit are its ports.
        /// </summary>
        public List<ConnectionPort> GetConnectionPortsOfAhu(FamilyInstance ahu)
        {
            return GetInstancePorts(ahu, ahu.MEPModel?.ConnectorManager?.Connectors.EndConnectors(Domain.DomainHvac));
        }

        /// <summary>
        /// A terminal's connector carries its own flow classification, whether or not it is in a
        /// system yet; any other connector takes the service type of its system. Null when there is
        /// none.
        /// </summary>
        public string GetConnectorServiceTypeId(Connector connector, bool isTerminal)
        {
            if (!isTerminal)
            {
                return connector.MEPSystem != null ? _revitSystemService.GetServiceTypeId(connector.MEPSystem) : null;
            }

            if (connector.Domain == Domain.DomainHvac)
            {
                switch (connector.DuctSystemType)
                {
                    case DuctSystemType.SupplyAir:
                        return "HVAC_V_SA";
                    case DuctSystemType.ReturnAir:
                    case DuctSystemType.ExhaustAir:
                        return "HVAC_V_EA";
                }
            }
            else if (connector.Domain == Domain.DomainPiping)
            {
                switch (connector.PipeSystemType)
                {
                    case PipeSystemType.SupplyHydronic:
                        return "HVAC_HS";
                    case PipeSystemType.ReturnHydronic:
                        return "HVAC_HR";
                    case PipeSystemType.Sanitary:
                        return "HVAC_D";
                }
            }

            return null;
        }

        /// <summary>
        /// Same frame as the instance position: the location point, the hand orientation as X and
        /// the flip-corrected hand × facing as up.
        /// </summary>
        private List<ConnectionPort> GetInstancePorts(FamilyInstance instance, List<Connector>? connectors)
        {
            if (connectors == null || !(instance.Location is LocationPoint location))
            {
                return new List<ConnectionPort>();
            }

            var handOrientation = instance.HandFlipped ? instance.HandOrientation.Negate() : instance.HandOrientation;
            var facingOrientation = instance.FacingFlipped ? instance.FacingOrientation.Negate() : instance.FacingOrientation;

            return GetPorts(connectors, location.Point, instance.HandOrientation, handOrientation.CrossProduct(facingOrientation).Normalize());
        }

        private static List<ConnectionPort> GetPorts(List<Connector> connectors, XYZ origin, XYZ direction, XYZ up)
        {
            XYZ x = direction.Normalize();
            XYZ z = up.Normalize();
            XYZ y = z.CrossProduct(x);

            GmPoint Local(XYZ v) => new GmPoint(v.DotProduct(x), v.DotProduct(y), v.DotProduct(z));

            return connectors.Select(c =>
            {
                GmPoint point = Local(c.Origin - origin);
                bool isRound = c.Shape == ConnectorProfileType.Round;

                return new ConnectionPort
                {
                    Position = new Position
                    {
                        Point = new GmPoint(ToMm(point.X), ToMm(point.Y), ToMm(point.Z)),
                        Direction = Local(c.CoordinateSystem.BasisZ),
                        // The height of a rectangular port runs along the connector's Y axis.
                        UpDirection = isRound ? null : Local(c.CoordinateSystem.BasisY)
                    },
                    Size = isRound
                        ? new PortSize { Diameter = ToMm(c.Radius * 2) }
                        : new PortSize { Width = ToMm(c.Width), Height = ToMm(c.Height) }
                };
            }).ToList();
        }

        private static double ToMm(double value) => Math.Round(UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters), 3);
    }
}
