/*
 * Reads an element's insulation code and reference thickness, returning null when the element has
 * no insulation code at all.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Utils;
using System;

namespace TORLENIX.RevitConnector.Services.MEP;

public class InsulationService : IInsulationService
{
    public InsulationData? GetInsulation(Element element)
    {
        // The custom insulation code parameter takes precedence; the built-in reference insulation
        // type is used only when the custom one is null or empty.
        var insulationParamater = RevitParameterUtils.GetStringParameter(element, ParameterId.InsulationCode);
        if (string.IsNullOrEmpty(insulationParamater))
        {
            insulationParamater = RevitParameterUtils.GetStringParameter(element, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE);
        }

        if (!string.IsNullOrEmpty(insulationParamater))
        {
            var insulationThickness = RevitParameterUtils.GetDoubleLengthParameterMm(element, BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS);
            // Rounds the thickness to three decimals, e.g. 25.00049 mm becomes 25.0; a code
            // without a thickness still yields data with whatever the helper returns.
            double roundedInsulationThicknessDouble = Math.Round(insulationThickness, 3);
            InsulationData insulationData = new InsulationData
            {
                Code = insulationParamater,
                Thickness = roundedInsulationThicknessDouble,
            };
            return insulationData;
        }

        return null;
    }
}
