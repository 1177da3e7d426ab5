/*
 * Turns Revit family instances and symbols into exchange geometry: an instance's placement
 * relative to its storey, millimetre bounding boxes, and fitting dimensions chosen by a service
 * function code. Symbol bounding boxes are computed once per symbol id and kept in a dictionary
 * held by the service, so instances sharing a type reuse the first result. Fitting dimensions are
 * derived from the coordinate systems of a fitting's HVAC or piping end connectors, sorted by
 * FittingConnectorComparer. Any connector layout a method does not expect yields null rather than
 * an exception.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Models.TORLENIX;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.Comparers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.MEP
{
    public class ProductGeometryService : IProductGeometryService
    {
        /// <summary>
        /// Keyed by symbol id and shared by both symbol-based lookups; nothing here removes
        /// entries, so the first box computed for a symbol is returned for the life of this
        /// service.
        /// </summary>
        private readonly Dictionary<ElementId, VolumeGeometryDefinition> _cachedSymbolGeometry = new Dictionary<ElementId, VolumeGeometryDefinition>();

        private readonly IConnectionPortService _connectionPortService;

        public ProductGeometryService(IConnectionPortService connectionPortService)
        {
            _connectionPortService = connectionPortService;
        }

        public Position GetInstancePosition(FamilyInstance instance, BuildingStoreyData storeyData)
        {
            // A flipped axis is negated before the cross product, so mirroring changes the sign of
            // the derived vector.
            var rotatedHandOrientation = instance.HandFlipped ? instance.HandOrientation.Negate() : instance.HandOrientation;
            var rotatedFacingOrientation = instance.FacingFlipped ? instance.FacingOrientation.Negate() : instance.FacingOrientation;
            var resultingYVector = rotatedHandOrientation.CrossProduct(rotatedFacingOrientation).Normalize();

            // Example: hand (1,0,0) and facing (0,1,0) give (0,0,1), so an upright, unflipped
            // instance passes null; hand flipped to (-1,0,0) gives (0,0,-1), which is passed on.
            if (resultingYVector.IsAlmostEqualTo(XYZ.BasisZ))
            {
                resultingYVector = null;
            }

            // The unflipped HandOrientation is passed here; only the cross product above uses the
            // flipped one. A location that is not a LocationPoint makes the cast null and the
            // Point access throws.
            var position = TORLENIX.RevitConnector.Utils.MC3GeometryUtils.CreateTransformedPosition((instance.Location as LocationPoint).Point, instance.HandOrientation, resultingYVector, UnitTypeId.Millimeters);

            // Makes the height relative to the storey by subtracting the storey's Z, rounded to
            // three decimals.
            position.Point.Z = Math.Round(position.Point.Z - storeyData.BuildingStorey.Position.Z, 3);

            return position;
        }

        public VolumeGeometryDefinition GetBoundingBoxGeometry(FamilyInstance instance)
        {
            // The inverse transform maps the instance's geometry back into family coordinates, so
            // the box follows the instance's own axes rather than the project's.
            var transform = instance.GetTransform().Inverse;

            var geometry = GetBBGeometry(instance, transform);

            return geometry;
        }

        public VolumeGeometryDefinition GetBoundingBoxGeometry(FamilySymbol symbol)
        {
            if (_cachedSymbolGeometry.ContainsKey(symbol.Id)) return _cachedSymbolGeometry[symbol.Id];
            var geometry = GetBBGeometry(symbol, null);
            _cachedSymbolGeometry.Add(symbol.Id, geometry);

            return geometry;
        }

        public VolumeGeometryDefinition GetComponentGeometry(FamilyInstance instance)
        {
            // Shares the cache with the symbol overload, so whichever call comes first for a
            // symbol fixes the stored box.
            if (_cachedSymbolGeometry.ContainsKey(instance.Symbol.Id)) return _cachedSymbolGeometry[instance.Symbol.Id];
            VolumeGeometryDefinition geometry = GetBBGeometry(instance.Symbol, null);
            _cachedSymbolGeometry.Add(instance.Symbol.Id, geometry);

            return geometry;
        }

        public FittingDimensions GetFittingDimensions(FamilyInstance fitting, string serviceFunctionId)
        {
            // Reducers and S-pieces measure lateral offset; plain joints only measure length.
            // Plugs, taps and unknown codes return null.
            switch (serviceFunctionId)
            {
                case "NWP_BEND":
                    return GetBendDimensions(fitting);
                case "NWP_REDU":
                case "NWP_S":
                    return GetJointPartDimensions(fitting, true);
                case "NWP_JOINT":
                    return GetJointPartDimensions(fitting, false);
                case "NWP_BRT":
                    return GetBranchDimensions(fitting);
                case "NWP_BRX":
                    return GetBranchDimensions(fitting);
                case "NWP_PLUG":
                case "NWP_TAP":
                    return null;
                case "NWP_BRY":
                case "NWP_BRN":
                    return GetBranchDimensions(fitting);
                default:
                    return null;
            }
        }

        #region Private methods
        private FittingDimensions GetBendDimensions(FamilyInstance bend)
        {
            // The null-conditional chain yields null when the instance has no MEPModel or
            // ConnectorManager; sorting with the comparer fixes which end is first.
            var connectors = bend.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().Where(c => (c.Domain == Domain.DomainHvac || c.Domain == Domain.DomainPiping) && c.ConnectorType == ConnectorType.End).OrderBy(c => c, new FittingConnectorComparer()).ToList();

            if (connectors == null || connectors.Count != 2)
            {
                return null;
            }

            // Connector Z axes point out of the fitting, so reversing the first compares travel
            // directions: a straight run gives 0 and a right-angle elbow gives π/2.
            var totalAngle = connectors[0].CoordinateSystem.BasisZ.Negate().AngleTo(connectors[1].CoordinateSystem.BasisZ);
            var totalAngleDeg = totalAngle * 180 / Math.PI;

            if (connectors[0].Shape == ConnectorProfileType.Round)
            {
                // The chord between the two origins equals 2R·sin(θ/2), so R = (chord/2)/sin(θ/2);
                // origins 2 ft apart at 90° give R ≈ 1.414 ft. At an angle of 0 the sine is 0.
                var crd = (connectors[0].CoordinateSystem.Origin.DistanceTo(connectors[1].CoordinateSystem.Origin) / 2) / Math.Sin(totalAngle / 2);

                // Crd is the radius divided by the connector diameter. Only piping bends also
                // report the radius itself in millimetres.
                return new FittingDimensions
                {
                    Angle = Math.Round(totalAngleDeg, 3),
                    Crd = Math.Round(crd / (connectors[0].Radius * 2), 3),
                    CenterRadius = connectors[0].Domain == Domain.DomainPiping ? (double?)Math.Round(UnitUtils.ConvertFromInternalUnits(crd, UnitTypeId.Millimeters), 3) : null
                };
            }
            else
            {
                // Non-round profiles report the angle with Crw always 0.
                double crw = 0;

                return new FittingDimensions
                {
                    Angle = Math.Round(totalAngleDeg, 3),
                    Crw = Math.Round(crw, 3)
                };
            }
        }

        private FittingDimensions GetJointPartDimensions(FamilyInstance part, bool checkEccentricity)
        {
            var connectors = part.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().Where(c => (c.Domain == Domain.DomainHvac || c.Domain == Domain.DomainPiping) && c.ConnectorType == ConnectorType.End).OrderBy(c => c, new FittingConnectorComparer()).ToList();

            if (connectors == null || connectors.Count != 2)
            {
                return null;
            }

            try
            {
                double length = 0;
                double dY = 0;
                double dZ = 0;

                if (checkEccentricity)
                {
                    // The plane passes through the second connector with its direction as normal.
                    // Projecting the first origin onto it gives the axial distance as length and
                    // the sideways offset as UV.
                    var projectionPlane = Plane.CreateByNormalAndOrigin(connectors[1].CoordinateSystem.BasisZ, connectors[1].Origin);
                    projectionPlane.Project(connectors[0].Origin, out UV uv, out length);
                    dY = Math.Abs(uv.U);
                    dZ = Math.Abs(uv.V);
                }
                else
                {
                    // Without an eccentricity check, length is the straight distance between the
                    // two origins.
                    length = connectors[0].Origin.DistanceTo(connectors[1].Origin);
                }

                // Offsets below 0.001 internal units count as centred and become null; others are
                // converted to millimetres.
                return new FittingDimensions
                {
                    Length = Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(length), 3),
                    dY = Math.Abs(dY) < 0.001 ? null : (double?)Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(dY), 3),
                    dZ = Math.Abs(dZ) < 0.001 ? null : (double?)Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(dZ), 3),
                };
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private FittingDimensions GetBranchDimensions(FamilyInstance part)
        {
            var connectors = part.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>().Where(c => (c.Domain == Domain.DomainHvac || c.Domain == Domain.DomainPiping) && c.ConnectorType == ConnectorType.End).OrderBy(c => c, new FittingConnectorComparer()).ToList();
            // A branch needs at least three end connectors; fewer returns null.
            if (connectors == null || connectors.Count < 3)
            {
                return null;
            }
            // Takes the first connector whose direction is exactly opposite the first sorted
            // connector's; if none matches, no dimensions are produced.
            var branchConnector = connectors.Where(c => c.CoordinateSystem.BasisZ.IsAlmostEqualTo(connectors[0].CoordinateSystem.BasisZ.Negate())).FirstOrDefault();
            if (branchConnector == null)
            {
                return null;
            }

            try
            {
                double dY = 0;
                double dZ = 0;
                // Only the in-plane offset of the first connector's origin is kept; the projected
                // distance is discarded.
                Plane projectionPlane = Plane.CreateByNormalAndOrigin(branchConnector.CoordinateSystem.BasisZ, branchConnector.Origin);
                projectionPlane.Project(connectors[0].Origin, out UV uv, out double lengthOfUV);
                dY = Math.Abs(uv.U);
                dZ = Math.Abs(uv.V);

                return new FittingDimensions
                {
                    dY = Math.Abs(dY) < 0.001 ? null : (double?)Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(dY), 3),
                    dZ = Math.Abs(dZ) < 0.001 ? null : (double?)Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(dZ), 3),
                };
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private VolumeGeometryDefinition GetBBGeometry(Element element, Transform transform)
        {
            // Fine detail with hidden objects excluded means the box covers only geometry visible
            // at the finest level.
            var options = new Options()
            {
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = true
            };
            GeometryElement geometry = element.get_Geometry(options);

            // Symbols pass a null transform and keep their family coordinates unchanged.
            if (transform != null)
            {
                geometry = geometry.GetTransformed(transform);
            }

            // The box is in internal units and is converted per coordinate to millimetres, rounded
            // to three decimals.
            var bb = geometry.GetBoundingBox();
            return new VolumeGeometryDefinition
            {
                BoundingBox = new BoundingBoxGeometry
                {
                    MinX = Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(bb.Min.X), 3),
                    MinY = Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(bb.Min.Y), 3),
                    MinZ = Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(bb.Min.Z), 3),
                    MaxX = Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(bb.Max.X), 3),
                    MaxY = Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(bb.Max.Y), 3),
                    MaxZ = Math.Round(RevitUnitUtils.ConvertFromInternalUnitsLengthMm(bb.Max.Z), 3)
                }
            };
        }
        #endregion
    }
}
