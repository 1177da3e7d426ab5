/*
 * Extension methods on placed family instances such as fittings: reading their part type,
 * orienting them, moving their location point and listing their connectors. TryCreateCap uses
 * RotateAndMove to seat a cap. It aligns the connector directions, then the connectors' Y axes,
 * then translates, and regenerates after each change so the next step reads updated connector
 * geometry. Rotate(direction, normal) aligns HandOrientation with a direction and a derived axis
 * with a normal, then puts the instance back at its starting point through MoveTo. The connector
 * accessors return empty lists when an instance has no MEP connector manager.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using TORLENIX.RevitConnector.Utils;
using Autodesk.Revit.DB.Plumbing;

namespace TORLENIX.RevitConnector.Extensions
{
    public static class FamilyInstanceExtensions
    {
        public static PartType PartType(this FamilyInstance instance)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            // The fitting's own part type is preferred; a non-fitting MEP model yields null here.
            var partType = (instance.MEPModel as MechanicalFitting)?.PartType;
            if (partType is null || partType == Autodesk.Revit.DB.PartType.Undefined)
                if (instance.Symbol?.Family != null)
                    partType = (Autodesk.Revit.DB.PartType)RevitParameterUtils.GetIntegerParameter(instance.Symbol.Family, BuiltInParameter.FAMILY_CONTENT_PART_TYPE, 0);
            // An instance with neither a fitting part type nor a family ends as Undefined.
            return partType ?? Autodesk.Revit.DB.PartType.Undefined;
        }

        /// <summary>
        /// Rotates the family instance so that its connector faces the target connector, then moves it onto the target.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="ownConnector"></param>
        /// <param name="target"></param>
        public static void RotateAndMove(this FamilyInstance instance, Connector ownConnector, Connector target)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            if (ownConnector is null)
                throw new ArgumentNullException(nameof(ownConnector));
            if (target is null)
                throw new ArgumentNullException(nameof(target));

            Document doc = instance.Document;
            XYZ origin = ownConnector.Origin;
            // The target's direction is negated so that the own connector ends up pointing back at
            // it. For example, a target facing +X needs the own connector to face -X.
            XYZ tDir = target.Direction().Negate();
            XYZ oDir = ownConnector.Direction();
            // AngleTo is unsigned (0 to π); below the 0.000001 threshold, the directions already
            // match and no rotation happens.
            double zAngle = oDir.AngleTo(tDir);
            if (zAngle > 0.000001)
            {
                // Rotating oDir about oDir × tDir by zAngle turns it onto tDir.
                var cross = oDir.CrossProduct(tDir);
                // Opposite directions (angle π) give a zero cross product, so the target's Y axis
                // becomes the turning axis. For example, oDir +X and tDir -X give a 180° turn
                // about BasisY.
                if (cross.GetLength() < 0.000001)
                {
                	cross = target.CoordinateSystem.BasisY;
                }
                ElementTransformUtils.RotateElement(doc, instance.Id, Line.CreateUnbound(origin, cross.Normalize()), zAngle);
                // Regeneration refreshes connector geometry, because the next step reads
                // ownConnector's coordinate system after this rotation.
                doc.Regenerate();
            }
            XYZ oDirY = ownConnector.CoordinateSystem.BasisY;
            XYZ tDirY = target.CoordinateSystem.BasisY;
            // This is the signed angle from the own Y axis to the target's Y axis around tDir.
            // Rotating about tDir keeps the direction alignment from the first step.
            double yAngle = oDirY.AngleOnPlaneTo(tDirY, tDir);
            
            if (Math.Abs(yAngle) > 0.000001)
            {
                ElementTransformUtils.RotateElement(doc, instance.Id, Line.CreateUnbound(origin, tDir), yAngle);
                doc.Regenerate();
            }
           

            // move
            var vector = target.Origin - ownConnector.Origin;
            // Both rotations pivot on the own connector's original origin, so that point stays put
            // and only this move brings it onto the target.
            if (vector.GetLength() > 0.000001)
            {
                ElementTransformUtils.MoveElement(doc, instance.Id, vector);
                doc.Regenerate();
            }
        }

        public static bool Rotate(this FamilyInstance instance, XYZ axisDir, double angle_deg)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            if (axisDir is null)
                throw new ArgumentNullException(nameof(axisDir));
            // Only point-based instances can be rotated here; anything else returns false without
            // touching the model.
            if (!(instance.Location is LocationPoint locationPoint))
                return false;
            // Degrees become radians, so 90 becomes π/2.
            double angle_rad = (angle_deg * Math.PI) / 180;
            var axis = Line.CreateUnbound(locationPoint.Point, axisDir);
            ElementTransformUtils.RotateElement(instance.Document, instance.Id, axis, angle_rad);

            return true;
        }

        /// <summary>
        /// Turns the instance so that HandOrientation meets direction and HandOrientation ×
        /// FacingOrientation meets normal, then moves it back to the saved location point. Returns
        /// false for instances without a LocationPoint, when MoveTo fails, or on any Revit API
        /// exception.
        /// </summary>
        public static bool Rotate(this FamilyInstance instance, XYZ direction, XYZ normal)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            if (direction is null)
                throw new ArgumentNullException(nameof(direction));
            if (normal is null)
                throw new ArgumentNullException(nameof(normal));

            try
            {
                // Get the current location point of the element
                if (instance.Location is not LocationPoint currentLocation)
                    return false;
                // A separate copy keeps the starting position available after the rotations.
                XYZ locationPoint = new(currentLocation.Point.X, currentLocation.Point.Y, currentLocation.Point.Z);
                // The angle is negated because the axis is direction × hand, and a negative turn
                // about that axis moves hand toward direction.
                double angle = direction.AngleTo(instance.HandOrientation) * -1;
                if (angle != 0)
                {
                    // Opposite vectors give a zero cross product, so that case turns 180° about
                    // facing × hand instead. A nearly equal pair needs no turn.
                    if (!direction.IsAlmostEqualTo(instance.HandOrientation.Negate()))
                    {
                        if (!(direction.IsAlmostEqualTo(instance.HandOrientation)))
                        {
                            XYZ directionAxis = direction.CrossProduct(instance.HandOrientation);
                            Line directionLine = Line.CreateUnbound(locationPoint, directionAxis);
                            ElementTransformUtils.RotateElement(instance.Document, instance.Id, directionLine, angle);
                        }
                    }
                    else
                    {
                        XYZ handAfterRotation = instance.FacingOrientation.CrossProduct(instance.HandOrientation);
                        handAfterRotation = handAfterRotation.Add(locationPoint);
                        // The bound line from the location point to that point plus facing × hand
                        // gives a rotation axis through the instance.
                        Line directionLine = Line.CreateBound(locationPoint, handAfterRotation);
                        ElementTransformUtils.RotateElement(instance.Document, instance.Id, directionLine, Math.PI);
                    }
                }

                instance.Document.Regenerate();

                // The axis matched to normal is computed from the instance's orientations as they
                // stand after the first turn.
                XYZ handOrientation = instance.HandOrientation.CrossProduct(instance.FacingOrientation);

                // The same negation and opposite-vector handling as the direction step apply here,
                // with normal in place of direction.
                angle = normal.AngleTo(handOrientation) * -1;
                if (angle != 0)
                {
                    if (!normal.IsAlmostEqualTo(handOrientation.Negate()))
                    {
                        if (!(normal.IsAlmostEqualTo(handOrientation)))
                        {
                            XYZ normalAxis = normal.CrossProduct(handOrientation);
                            Line normalLine = Line.CreateUnbound(locationPoint, normalAxis);
                            ElementTransformUtils.RotateElement(instance.Document, instance.Id, normalLine, angle);
                        }
                    }
                    else
                    {
                        XYZ handAfterRotation = instance.FacingOrientation.CrossProduct(handOrientation);
                        handAfterRotation = handAfterRotation.Add(locationPoint);
                        Line directionLine = Line.CreateBound(locationPoint, handAfterRotation);
                        ElementTransformUtils.RotateElement(instance.Document, instance.Id, directionLine, Math.PI);
                    }
                }

                var document = instance.Document;
                // Regeneration before MoveTo makes it read the post-rotation location. For
                // example, if the instance ended at (1,0,0) and the saved point is (0,0,0), it
                // moves by (-1,0,0).
                document.Regenerate();

                if (!instance.MoveTo(locationPoint))
                    return false;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return false;
            }
            return true;
        }

        public static bool MoveTo(this FamilyInstance instance, XYZ position)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            if (position is null)
                throw new ArgumentNullException(nameof(position));
            if (!(instance.Location is LocationPoint locationPoint))
                return false;
            var location = new XYZ(locationPoint.Point.X, locationPoint.Point.Y, locationPoint.Point.Z);
            // The move is the difference between the target and the current point; for example,
            // from (2,3,0) to (5,3,0) it moves by (3,0,0).
            var vector = position - location;
            return instance.Location.Move(vector);
        }

        /// <summary>
        /// Retrieves the end connectors of the family instance.
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static List<Connector> EndConnectors(this FamilyInstance instance)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            // Instances without an MEP model, connector manager or connector set, such as non-MEP
            // families, get an empty list instead of null.
            if (instance.MEPModel?.ConnectorManager?.Connectors != null)
                return instance.MEPModel.ConnectorManager.Connectors.EndConnectors(Domain.DomainUndefined);
            return new List<Connector>();
        }

        public static List<Connector> EndConnectors(this FamilyInstance instance, Domain domain)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            // This is the same guard as the overload above, but it passes the caller's domain
            // through instead of DomainUndefined.
            if (instance.MEPModel?.ConnectorManager?.Connectors != null)
                return instance.MEPModel.ConnectorManager.Connectors.EndConnectors(domain);
            return new List<Connector>();
        }

        public static List<Connector> EndConnectorsMechanical(this FamilyInstance instance)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            // The same guard applies before the connector set's EndConnectorsMechanical is used.
            if (instance.MEPModel?.ConnectorManager?.Connectors != null)
                return instance.MEPModel.ConnectorManager.Connectors.EndConnectorsMechanical();
            return new List<Connector>();
        }

        public static List<Element> NeighbourElementsMechanical(this FamilyInstance instance)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            // Without a connector set, the result is an empty list of neighbours.
            if (instance.MEPModel?.ConnectorManager?.Connectors != null)
                return instance.MEPModel.ConnectorManager.Connectors.NeighbourElementsMechanical();
            return new List<Element>();
        }
    }
}
