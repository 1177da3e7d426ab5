/*
 * Extension methods that read a pipe, duct or cable tray's location curve and connectors, and that
 * reposition the element. StartPoint and EndPoint are the base for the rest: Direction, CenterLine
 * and both LocationRotate overloads build a line from them, and StartConnector and EndConnector
 * pick whichever end connector lies closest to those points. Normal comes from the tray's own
 * curve normal or from an end connector's coordinate system, and the normal-matching rotation
 * spins the element about its center line until that normal meets a target. TryCreateCap places a
 * routing-preference cap, seats and joins it through FamilyInstanceExtensions.RotateAndMove, and
 * copies the curve's insulation onto it. Methods that change the model must run inside an open
 * transaction, as Revit requires for any model change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;

namespace TORLENIX.RevitConnector.Extensions
{
    public static class MEPCurveExtensions
    {
        /// <summary>
        /// Start point of the center line
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public static XYZ StartPoint(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            // Only elements placed by a curve have a LocationCurve, so point-placed or unplaced
            // elements throw here instead of returning null.
            if (mepCurve.Location is not LocationCurve locationCurve)
                throw new InvalidOperationException("The MEP curve does not have a valid LocationCurve.");
            // Index 0 is the curve's first end in parameter order, so "start" follows how the
            // curve was drawn, not any flow direction.
            return locationCurve.Curve.GetEndPoint(0);
        }

        /// <summary>
        /// End point of the center line
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public static XYZ EndPoint(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            if (mepCurve.Location is not LocationCurve locationCurve)
                throw new InvalidOperationException("The MEP curve does not have a valid LocationCurve.");
            // Index 1 is the far end, and the pair (0, 1) fixes the sign that Direction returns.
            return locationCurve.Curve.GetEndPoint(1);
        }

        /// <summary>
        /// Calculates the direction of the center line from start to end.
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static XYZ Direction(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            // For a straight element, the chord between the ends is its direction. For example,
            // start (0,0,0) and end (0,0,10) give (0,0,10), which normalizes to (0,0,1).
            var direction = mepCurve.EndPoint() - mepCurve.StartPoint();
            return direction.Normalize();
        }

        /// <summary>
        /// Calculates the normal of the MEP curve.
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static XYZ Normal(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            // Cable trays store their own normal, so it is returned directly. Pipes and ducts fall
            // through to a connector.
            if (mepCurve is CableTray cableTray)
                return cableTray.CurveNormal;
            var connectors = ConnectorSetExtensions.EndConnectors(mepCurve.ConnectorManager.Connectors, Domain.DomainUndefined);
            // The normal is the flipped Y axis of the first end connector's coordinate system, so
            // the result follows the order in which EndConnectors returns the connectors.
            XYZ normal = connectors[0].CoordinateSystem.BasisY;
            return normal.Negate();
        }

        /// <summary>
        /// Gets the center line of the MEP curve.
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static Line CenterLine(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            // Line.CreateBound rejects end points closer than Revit's short-curve tolerance, so a
            // degenerate element throws here.
            return Line.CreateBound(mepCurve.StartPoint(), mepCurve.EndPoint());
        }

        /// <summary>
        /// Gets the start connector of the MEP curve based on proximity to the start point.
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static Connector StartConnector(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            var connectors = ConnectorSetExtensions.EndConnectors(mepCurve.ConnectorManager.Connectors, Domain.DomainUndefined);
            // An empty connector list gives null, so callers can detect an element without end
            // connectors.
            if (connectors?.Count == 0)
                return null;
            var startPoint = mepCurve.StartPoint();
            // Matching by distance, not by list position, ties the result to the location curve's
            // start. For example, with connectors at (0,0,0) and (10,0,0) and a start point of
            // (0,0,0), the first wins at distance 0.
            return connectors.MinBy((c) => c.Origin.DistanceTo(startPoint));
        }

        /// <summary>
        /// Gets the end connector of the MEP curve based on proximity to the end point.
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static Connector EndConnector(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            var connectors = ConnectorSetExtensions.EndConnectors(mepCurve.ConnectorManager.Connectors, Domain.DomainUndefined);
            if (connectors?.Count == 0)
                return null;
            var endPoint = mepCurve.EndPoint();
            // This is the same nearest-origin search as StartConnector, measured to the end point
            // instead.
            return connectors.MinBy((c) => c.Origin.DistanceTo(endPoint));
        }

        /// <summary>
        /// Rotates the MEP curve around its center line by the given angle in degrees.
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <param name="angle_deg"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static bool LocationRotate(this MEPCurve mepCurve, double angle_deg)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            // The axis runs along the center line, so the element spins in place and its end
            // points stay fixed.
            var line = Line.CreateBound(mepCurve.StartPoint(), mepCurve.EndPoint());
            // Degrees are converted because Location.Rotate takes radians, so 90 becomes π/2 ≈
            // 1.5708.
            var angle_rad = (angle_deg * Math.PI) / 180;
            return mepCurve.Location.Rotate(line, angle_rad);
        }

        /// <summary>
        /// Rotates the MEP curve around its center line so that its normal matches the target normal.
        /// </summary>
        /// <param name="mepCurve"></param>
        /// <param name="targetNormal"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static bool LocationRotate(this MEPCurve mepCurve, XYZ targetNormal)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            if (targetNormal is null)
                throw new ArgumentNullException(nameof(targetNormal));
            var line = Line.CreateBound(mepCurve.StartPoint(), mepCurve.EndPoint());
            var normal = mepCurve.Normal();
            // AngleOnPlaneTo gives the counterclockwise angle (0 to 2π) from the current normal to
            // the target, measured around the center-line direction, so one rotation about that
            // same line lines them up. For example, a normal of +Z and a target of +Y on a line
            // along +X gives 3π/2.
            var angle = normal.AngleOnPlaneTo(targetNormal, line.Direction);
            // An exact zero angle skips the model change and reports success.
            if (angle == 0)
                return true;
            return mepCurve.Location.Rotate(line, angle);
        }

        /// <summary>
        /// Retrieves all connectors associated with the given <see cref="MEPCurve" />.
        /// </summary>
        /// <param name="mepCurve">The MEP curve to extract connectors from.</param>
        /// <returns>
        /// A list of <see cref="Connector" /> instances from the MEP curve.
        /// </returns>
        public static List<Connector> Connectors(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            // The null-conditional chain turns a missing connector manager or connector set into
            // an empty list instead of an exception.
            return mepCurve.ConnectorManager?.Connectors?.Connectors(Domain.DomainUndefined) ?? new List<Connector>();
        }

        /// <summary>
        /// Retrieves only the end connectors of the specified <see cref="MEPCurve" />.
        /// </summary>
        /// <param name="mepCurve">The MEP curve whose end connectors should be retrieved.</param>
        /// <returns>
        /// A list of <see cref="Connector" /> instances representing the ends of the MEP curve.
        /// </returns>
        public static List<Connector> EndConnectors(this MEPCurve mepCurve)
        {
            if (mepCurve is null)
                throw new ArgumentNullException(nameof(mepCurve));
            return mepCurve.ConnectorManager?.Connectors?.EndConnectors(Domain.DomainUndefined) ?? new List<Connector>();
        }
      
        /// <summary>
        /// Caps the given connector of this curve. The cap family comes from the curve type's
        /// routing-preference cap rule for that connector, and the cap is placed on the curve's
        /// level, sized, seated and joined, then insulated like the curve. Returns false when the
        /// level or the cap symbol cannot be resolved, or when the new instance shows no end
        /// connector. Insulation errors from Revit do not change the result.
        /// </summary>
        public static bool TryCreateCap(this MEPCurve mepCurve, Connector ductConnector, out FamilyInstance cap)
        {
            cap = null;
            Document doc = mepCurve.Document;
            // Both lookups must succeed: the curve's level, and a FamilySymbol from
            // GetActiveFittingType for the cap group at this connector.
            if (doc.GetElement(mepCurve.LevelId) is not Level level ||
                (doc.GetElement(mepCurve.GetTypeId()) as MEPCurveType)
                    ?.GetActiveFittingType(RoutingPreferenceRuleGroupType.Caps, ductConnector) is not FamilySymbol symbol)
                return false;
            // The cap is first dropped at the connector's origin only to give it a position;
            // RotateAndMove sets its final orientation and location.
            var instance = doc.NewFamilyInstance(ductConnector.Origin, symbol, level, StructuralType.NonStructural);
            var capConnector = instance?.EndConnectors().FirstOrDefault();
            if (instance is null || capConnector is null)
                return false;
            capConnector.CopySize(ductConnector);
            // RotateAndMove turns the cap's connector to face against ductConnector and then moves
            // it onto it, so the two coincide before ConnectTo joins them.
            instance.RotateAndMove(capConnector, ductConnector);
            capConnector.ConnectTo(ductConnector);
            // Only the first insulation element found on the curve supplies the type and thickness
            // for the cap.
            var insulationIds = InsulationLiningBase.GetInsulationIds(doc, mepCurve.Id);
            if (insulationIds is not null && insulationIds.Count > 0 && doc.GetElement(insulationIds.First()) is InsulationLiningBase insulationLiningBase)
            {
                // Revit argument and invalid-operation errors from creating insulation are caught
                // and ignored, so a cap left without insulation still returns true.
                try
                {
                    // Duct fittings get duct insulation; every other category, including pipe
                    // fittings, gets pipe insulation.
                    if (instance.Category?.BuiltInCategory == BuiltInCategory.OST_DuctFitting)
                        DuctInsulation.Create(doc, instance.Id, insulationLiningBase.GetTypeId(), insulationLiningBase.Thickness);
                    else
                        PipeInsulation.Create(doc, instance.Id, insulationLiningBase.GetTypeId(), insulationLiningBase.Thickness);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                }
            }
            cap = instance;
            return true;
        }
    }
}
