/*
 * Wraps a duct or pipe type and answers whether a port size is among the sizes that type allows.
 * The size list is built on the first IsValidSize call and then cached for the life of the
 * instance, so later changes to the document's size settings are not seen. Sizes are held in whole
 * millimetres, so port sizes must be given in millimetres too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.QuariLia.ApiClient.Model.MEP;

namespace TORLENIX.RevitConnector.Models.MEP;

public class MepCurveSerieData
{
    private MEPCurveType curveType;
    /// <summary>
    /// Null until first built; afterwards never null, but it can be empty, and then every size is
    /// rejected.
    /// </summary>
    private List<double> sizes;

    public MepCurveSerieData(MEPCurveType curveType)
    {
        this.curveType = curveType;
        sizes = null;
    }

    public string Name => curveType.Name;
    public long Id => curveType.Id.Value;
    public string UniqueId => curveType.UniqueId;
    public ConnectorProfileType Shape => curveType.Shape;

    public bool IsValidSize(PortSize portSize)
    {
        if (sizes == null)
        {
            LoadSizes_mm();
        }

        if (portSize.IsRound)
        {
            // Exact double equality: a diameter of 100.0 matches a cached 100, but 99.6 does not,
            // because only the cached values are rounded.
            return sizes.Contains(portSize.Diameter.Value);
        }

        return sizes.Contains(portSize.Width.Value) && sizes.Contains(portSize.Height.Value);
    }

    private void LoadSizes_mm()
    {
        if (sizes != null)
        {
            return;
        }

        sizes = new List<double>();

        // Types of any other category leave the list empty.
        if ((BuiltInCategory)curveType.Category.BuiltInCategory == BuiltInCategory.OST_DuctCurves)
        {
            var settings = DuctSizeSettings.GetDuctSizeSettings(curveType.Document);

            if (settings == null)
            {
                return;
            }

            var shape = Shape;

            foreach (var m in settings)
            {
                var key = m.Key;

                // Keeps only the size table whose duct shape matches this type's profile; a
                // profile that is none of the three matches every table.
                if ((shape == ConnectorProfileType.Round && key != DuctShape.Round) ||
                    (shape == ConnectorProfileType.Rectangular && key != DuctShape.Rectangular) ||
                    (shape == ConnectorProfileType.Oval && key != DuctShape.Oval))
                {
                    continue;
                }

                var value = m.Value;

                foreach (var duct in value)
                {
                    if (!duct.UsedInSizeLists)
                    {
                        continue;
                    }

                    // Each nominal diameter is converted from internal units and rounded, e.g.
                    // 0.328 ft gives 99.97 mm and then 100; duplicates are not removed on this
                    // path.
                    sizes.Add(Math.Round(UnitUtils.ConvertFromInternalUnits(duct.NominalDiameter, UnitTypeId.Millimeters)));
                }
            }
        }
        else if ((BuiltInCategory)curveType.Category.BuiltInCategory == BuiltInCategory.OST_PipeCurves)
        {
            var rpm = curveType.RoutingPreferenceManager;

            if (rpm == null)
            {
                return;
            }

            for (int ruleCount = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments), i1 = 0; i1 < ruleCount; i1++)
            {
                var routingPreferenceRule = rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i1);

                var pipeSegment = curveType.Document.GetElement(routingPreferenceRule.MEPPartId) as PipeSegment;

                if (pipeSegment == null)
                {
                    continue;
                }

                var allowableSizes = pipeSegment.GetSizes();

                for (var i2 = 0; i2 < routingPreferenceRule.NumberOfCriteria; ++i2)
                {
                    if (!(routingPreferenceRule.GetCriterion(i2) is PrimarySizeCriterion criteria))
                    {
                        continue;
                    }

                    var min = UnitUtils.ConvertFromInternalUnits(criteria.MinimumSize, UnitTypeId.Millimeters);
                    var max = UnitUtils.ConvertFromInternalUnits(criteria.MaximumSize, UnitTypeId.Millimeters);

                    foreach (var mepSize in allowableSizes)
                    {
                        if (!mepSize.UsedInSizeLists)
                        {
                            continue;
                        }

                        var size = UnitUtils.ConvertFromInternalUnits(mepSize.NominalDiameter, UnitTypeId.Millimeters);

                        // Keeps a size only within the rule's primary size range, with 0.1 mm
                        // slack at both ends; with min 15 and max 100, 14.95 passes and 100.2
                        // fails.
                        if (size - min < -0.1 || size - max > 0.1)
                        {
                            continue;
                        }

                        size = Math.Round(size);

                        // Skips duplicates because several rules or criteria can cover the same
                        // size.
                        if (!sizes.Contains(size))
                        {
                            sizes.Add(size);
                        }
                    }
                }
            }
        }
    }
}
