/*
 * Builds and caches the sizes, in whole millimetres, that a duct, pipe or cable tray type offers
 * in its size lists, and checks port sizes against them. IsValidSize fills the cache on first use
 * through LoadSizes_mm, which picks its source by the type's category. Ducts use the document's
 * duct size settings filtered by shape, pipes use the segment rules of the routing preferences,
 * and cable trays use the document's cable tray sizes. The cache is never refreshed for an
 * existing instance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using System.Collections.Generic;
using System.Linq;
using SystemMath = System.Math;
using RevitElectrical = Autodesk.Revit.DB.Electrical;

namespace TORLENIX.RevitConnector.Models.MEP
{
    public class MepCurveSerieData
    {
        MEPCurveType curveType;
        /// <summary>
        /// Null until the first IsValidSize call; once LoadSizes_mm has run it is never null again,
        /// even when no source matched and the list stayed empty.
        /// </summary>
        List<double> sizes;

        public MepCurveSerieData(MEPCurveType curveType)
        {
            this.curveType = curveType;
            sizes = null;
        }

        public MEPCurveType CurveType => curveType;

        public string Name => curveType.Name;

        public long Id => curveType.Id.Value;

        public string UniqueId => curveType.UniqueId;

        public ConnectorProfileType Shape => curveType.Shape;

        /// <summary>
        /// Round ports need their diameter in the list, and other shapes need both width and
        /// height, each by exact equality with the rounded values. With 100, 160 and 200 listed,
        /// 160 by 100 passes, 160 by 150 fails, and 159.6 fails.
        /// </summary>
        public bool IsValidSize(PortSize portSize)
        {
            if (sizes == null)
                LoadSizes_mm();

            if (portSize.IsRound)
                return sizes.Contains(portSize.Diameter.Value);

            if (sizes.Contains(portSize.Width.Value))
                return sizes.Contains(portSize.Height.Value);

            return false;
        }

        /// <summary>
        /// Runs at most once per instance: the list is created before any source is read, so every
        /// early return below still leaves an empty list cached.
        /// </summary>
        private void LoadSizes_mm()
        {
            if (sizes != null)
                return;

            sizes = new List<double>();

            if (curveType.Category.BuiltInCategory==BuiltInCategory.OST_DuctCurves)
            {
                var ductSizeSettings = DuctSizeSettings.GetDuctSizeSettings(curveType.Document);
                if (ductSizeSettings == null)
                    return;

                var ductShape = this.Shape;

                foreach (var keyValuePair in ductSizeSettings)
                {
                    var size = keyValuePair.Key;
                    // Only the size group whose shape matches the type's profile is read; a
                    // profile other than round, rectangular or oval passes all three checks and
                    // takes every group.
                    if (ductShape == ConnectorProfileType.Round && size != DuctShape.Round) continue;
                    if (ductShape == ConnectorProfileType.Rectangular && size != DuctShape.Rectangular) continue;
                    if (ductShape == ConnectorProfileType.Oval && size != DuctShape.Oval) continue;

                    var ductSizes = keyValuePair.Value;
                    foreach (var s in ductSizes)
                    {
                        // Duct sizes are added without the duplicate check the pipe branch uses,
                        // so a value can appear twice; lookups give the same answer.
                        if (s.UsedInSizeLists)
                            sizes.Add(SystemMath.Round(UnitUtils.ConvertFromInternalUnits(s.NominalDiameter, UnitTypeId.Millimeters)));
                    }
                }
            }
            else if (curveType.Category.BuiltInCategory == BuiltInCategory.OST_PipeCurves)
            {
                // A pipe type without a routing preference manager falls through with an empty
                // list, so every size check on it fails.
                var pipeSizes = curveType.RoutingPreferenceManager;

                if (pipeSizes != null)
                {
                    // Hydronic and floor heating pipes have a rules structure with
                    // "PrimarySize" rules (junction, transition, segment) and usually
                    // has no view of the actual sizes it contains.

                    int rulesCount = pipeSizes.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
                    for (int ruleIndex = 0; ruleIndex < rulesCount; ruleIndex++)
                    {
                        var rule = pipeSizes.GetRule(RoutingPreferenceRuleGroupType.Segments, ruleIndex);
                        if (curveType.Document.GetElement(rule.MEPPartId) is PipeSegment pipeSegment)
                        {
                            var availableSizes = pipeSegment.GetSizes();

                            // Usually there is only one criterion because secondary and tertiary criteria are no longer available
                            for (int criterionIdx = 0; criterionIdx < rule.NumberOfCriteria; criterionIdx++)
                            {
                                if (rule.GetCriterion(criterionIdx) is PrimarySizeCriterion criterion)
                                {
                                    double minSize = UnitUtils.ConvertFromInternalUnits(criterion.MinimumSize, UnitTypeId.Millimeters);
                                    double maxSize = UnitUtils.ConvertFromInternalUnits(criterion.MaximumSize, UnitTypeId.Millimeters);

                                    foreach (var s in availableSizes)
                                    {
                                        if (!s.UsedInSizeLists)
                                            continue;

                                        // Bounds are widened by 0.1 mm on each side: for a rule
                                        // from 15 to 50 mm, 14.95 and 50.08 are kept and 65 is
                                        // dropped. Rounding comes after this check, so 15.4 is
                                        // judged as 15.4 but stored as 15.
                                        double rawSize = UnitUtils.ConvertFromInternalUnits(s.NominalDiameter, UnitTypeId.Millimeters);
                                        // Skip sizes outside of the criterion range -> applied rule
                                        if (rawSize - minSize < -0.1 || rawSize - maxSize > 0.1)
                                            continue;

                                        var roundedSize = SystemMath.Round(rawSize);
                                        // Add only new sizes.
                                        if (!sizes.Contains(roundedSize))
                                        {
                                            sizes.Add(roundedSize);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return;
                }
            }
            else if (curveType.Category.BuiltInCategory == BuiltInCategory.OST_CableTray)
            {
                // Cable tray sizes form one flat list with no shape filter and no duplicate check,
                // rounded to millimetres like the other branches.
                var pipeSizes = RevitElectrical.CableTraySizes.GetCableTraySizes(curveType.Document);
                if (pipeSizes == null)
                    return;

                foreach (var s in pipeSizes)
                {
                    if (s.UsedInSizeLists)
                        sizes.Add(SystemMath.Round(UnitUtils.ConvertFromInternalUnits(s.NominalDiameter, UnitTypeId.Millimeters)));
                }
            }
        }
    }
}
