/*
 * General element helpers: a test that separates placed elements from types and families, a
 * predicate that matches the same element by UniqueId, a dispatcher that returns end connectors
 * for curves or family instances, and fine-detail geometry with references.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using static Autodesk.Revit.DB.SpecTypeId;

namespace TORLENIX.RevitConnector.Extensions
{
    public static class ElementExtensions
    {
        public static bool IsInstance(this Element elem)
        {
            if (elem == null)
                throw new ArgumentNullException(nameof(elem));
            // Types and families are definitions, not placed elements, so they return false; an
            // element with no type that cannot have one assigned also returns false.
            if (elem is ElementType)
                return false;
            if (elem is Family)
                return false;
            if (elem.GetTypeId() == ElementId.InvalidElementId)
                return elem.CanHaveTypeAssigned();
            return true;
        }

        /// <summary>
        /// Matching is by UniqueId with ordinal comparison, so the same element is found through
        /// any wrapper object. Either element being invalid makes the predicate false.
        /// </summary>
        public static Predicate<Element> UniqueIdPredicate(this Element element) => 
            e => e != null && e.IsValidObject && element.IsValidObject && element?.UniqueId?.Equals(e?.UniqueId, StringComparison.Ordinal) == true;

        /// <summary>
        /// Retrieves all connectors of an <see cref="Element"/>.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static List<Connector> EndConnectors(this Element element)
        {
            if (element is null)
                throw new ArgumentNullException(nameof(element));
            // The call is dispatched to the MEPCurve or FamilyInstance overload; any other kind of
            // element yields an empty list.
            if (element is MEPCurve curve)
                return curve.EndConnectors();
            if (element is FamilyInstance instance)
                return instance.EndConnectors();
            return new List<Connector>();
        }

      

        /// <summary>
        /// Gets the geometry of the element with fine detail level.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static GeometryElement GetGeometryWithFineDetailLevel(this Element element)
        {
            // ComputeReferences makes the returned geometry carry references that can be used for
            // dimensions or selection, and Fine requests the most detailed geometry
            // representation.
            return element.get_Geometry(new Options() { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine });
        }
    }
}
