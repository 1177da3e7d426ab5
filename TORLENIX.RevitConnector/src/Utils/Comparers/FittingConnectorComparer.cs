using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using TORLENIX.RevitConnector.Models.Revit;

namespace TORLENIX.RevitConnector.Utils.Comparers
{
    /// <summary>
    /// Comparer for Fitting connectors in Revit.
    /// </summary>
    public class FittingConnectorComparer : IComparer<Connector>, System.Collections.IComparer
    {

        /// <summary>
        /// Nulls and non-Connector objects compare as equal rather than throwing, which leaves
        /// their order unspecified in the sort.
        /// </summary>
        public int Compare(object x, object y)
        {
            // Check if either of the inputs is null
            if (x == null || y == null)
            {
                return 0;  // Equal, since null values shouldn't be compared
            }

            // Cast the objects to Connector (check for null)
            Connector connectorX = x as Connector;
            Connector connectorY = y as Connector;

            // If the objects are null after casting, return 0
            if (connectorX == null || connectorY == null)
            {
                return 0;
            }
            return Compare(connectorX, connectorY);
        }

        /// <summary>
        /// Compares the connectors using their IDs.
        /// </summary>
        /// <param name="x">Connector</param>
        /// <param name="y">Connector</param>
        /// <returns>Comparison result</returns>
        public int Compare(Connector x, Connector y)
        {
            if (x == null || y == null)
            {
                return 0;
            }

            // Note: for some reason x.System property doesn't work as expected. 
            // Workaround is to migrate to AllRefs when needed.
            // Example: for fitting the primary connector is often Round Connector even though other connectors are different in connector.System.

            // Check if its a FamilyInstance with valid fitting - Prioritize SystemType.Hvac connector
            if (x.Owner is FamilyInstance familyInstanceX && familyInstanceX.MEPModel is MechanicalFitting mechanicalFittingX)
            {
                // For transitions and generic U fittings only, a connector whose AllRefs contain
                // no curve connector sorts first. When both have one, comparison falls through to
                // the primary and Id rules.
                if (mechanicalFittingX.PartType == PartType.Transition || mechanicalFittingX.PartType == PartType.UGeneric)
                {
                    // If x does not have HVAC SystemType use y
                    var xHvacFirst = x.AllRefs.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.Curve)
                        .FirstOrDefault();
                    var yHvacFirst = y.AllRefs.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.Curve)
                        .FirstOrDefault();

                    if (xHvacFirst == null && yHvacFirst == null) return 0;
                    if (xHvacFirst == null) return -1;
                    if (yHvacFirst == null) return 1;
                }
            }

            var xParamCheck = x.GetMEPConnectorInfo();
            var yParamCheck = y.GetMEPConnectorInfo();

            // Connectors without MEP info compare as equal to everything, which can make the
            // ordering inconsistent across items.
            if (xParamCheck == null || yParamCheck == null)
            {
                return 0;
            }

            // If both are primary, maintain relative order
            if (xParamCheck.IsPrimary && yParamCheck.IsPrimary)
            {
                return 0;
            }

            // If x is primary, put it first
            if (xParamCheck.IsPrimary)
            {
                return -1;
            }

            // If y is primary, put it first
            if (yParamCheck.IsPrimary)
            {
                return 1;
            }

            // Among non-primary connectors, the lower connector Id comes first.
            return x.Id.CompareTo(y.Id);
        }
    }
}
