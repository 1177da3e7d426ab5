/*
 * Small extensions on Revit API types: a view check before elements are shown, failure handling
 * options that clear failures instead of raising dialogs, and the routing-preference rule a curve
 * type applies to a connector of a given size.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Extensions
{
    public static class RevitApiExtensions
    {
        /// <summary>
        /// A view can show elements when it exists, is still valid and is no view template.
        /// </summary>
        public static bool IsValidView(this View view) => view != null && view.IsValidObject && !view.IsTemplate;

        public static FailureHandlingOptions GetFailureHandlingOptionsNoThrow(this Transaction transaction) =>
            transaction.GetFailureHandlingOptions().SetClearAfterRollback(true).SetForcedModalHandling(false);

        /// <summary>
        /// Returns the part of the first rule in the group whose size criteria admit the
        /// connector's size (diameter for round connectors, width otherwise), or null.
        /// </summary>
        public static Element GetActiveFittingType(this MEPCurveType curveType, RoutingPreferenceRuleGroupType groupType, Connector connector)
        {
            var manager = curveType.RoutingPreferenceManager;
            double size = connector.Shape == ConnectorProfileType.Round ? connector.Radius * 2 : connector.Width;
            for (int ruleIndex = 0; ruleIndex < manager.GetNumberOfRules(groupType); ruleIndex++)
            {
                var rule = manager.GetRule(groupType, ruleIndex);
                bool sizeFits = true;
                for (int criterionIndex = 0; criterionIndex < rule.NumberOfCriteria; criterionIndex++)
                {
                    if (rule.GetCriterion(criterionIndex) is PrimarySizeCriterion criterion &&
                        (size < criterion.MinimumSize || size > criterion.MaximumSize))
                    {
                        sizeFits = false;
                    }
                }

                if (sizeFits)
                {
                    return curveType.Document.GetElement(rule.MEPPartId);
                }
            }

            return null;
        }
    }
}
