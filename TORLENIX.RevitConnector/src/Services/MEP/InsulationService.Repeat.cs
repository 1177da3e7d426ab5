/*
 * Reads insulation for an element. The code comes from the custom insulation code parameter,
 * falling back to the built-in reference insulation type. It returns the code with the reference
 * insulation thickness in millimetres, rounded to three decimals, or null when neither code
 * parameter yields a value.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.MEP;
using TORLENIX.RevitConnector.Utils;
using System;

namespace TORLENIX.RevitConnector.Services.MEP
{
    public class InsulationService : IInsulationService
    {
        public InsulationData GetInsulation(Element element)
        {
            string insulationCode = RevitParameterUtils.GetStringParameter(element, ParameterId.InsulationCode);
            // The built-in parameter is consulted only when the custom one is null or empty.
            if (string.IsNullOrEmpty(insulationCode))
            {
                insulationCode = RevitParameterUtils.GetStringParameter(element, BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE);
            }

            // Thickness is read only once a code is found; callers treat null as "no insulation"
            // rather than getting a zero thickness, and e.g. 25.00049 mm is stored as 25.
            if (!string.IsNullOrEmpty(insulationCode))
            {
                double insulationThickness = RevitParameterUtils.GetDoubleLengthParameterMm(element, BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS);
                InsulationData insulation = new InsulationData
                {
                    Code = insulationCode,
                    Thickness = Math.Round(insulationThickness, 3),
                };

                return insulation;
            }

            return null;
        }

    }
}
