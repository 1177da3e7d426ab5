using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Utils
{
    public static class RevitUnitUtils
    {
        /// <summary>
        /// This is 1/304.8 rounded to 10 decimal places, so a round trip is not exact. For example,
        /// 1000 mm converts to 3.2808399 ft and back to 999.99999… mm.
        /// </summary>
        public const double MM_TO_FT = 0.0032808399;
        /// <summary>
        /// This is exact by definition, since 1 ft is 304.8 mm.
        /// </summary>
        public const double FT_TO_MM = 304.8;


        /// <summary>
        /// Converts the given value from internal units to the specified unit type.
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="unitTypeId">Unit Type ID</param>
        /// <seealso cref="Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits"/>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            return UnitUtils.ConvertFromInternalUnits(value, unitTypeId);
        }


        /// <summary>
        /// Converts the given value to the Internal units.
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="unitTypeId">Unit Type Id</param>
        /// <seealso cref="Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits"/>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            return UnitUtils.ConvertToInternalUnits(value, unitTypeId);
        }

        /// <summary>
        /// Converts a point in feet to a point in millimeters.
        /// </summary>
        /// <param name="pointInInternalUnits">Point</param>
        /// <param name="roundToDigits">Rounding digit count</param>
        /// <returns>Point in millimeters</returns>
        public static XYZ ConvertToPointInMm(XYZ pointInInternalUnits, int? roundToDigits = null)
        {
            return new XYZ(ConvertFromInternalUnitsLengthMm(pointInInternalUnits.X, roundToDigits),
                ConvertFromInternalUnitsLengthMm(pointInInternalUnits.Y, roundToDigits),
                ConvertFromInternalUnitsLengthMm(pointInInternalUnits.Z, roundToDigits));
        }

        /// <summary>
        /// Converts the given value from internal units to millimeters.
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="roundToDigits">Rounding digit count</param>
        /// <returns>Value in millimeters</returns>
        /// <seealso cref="Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits"/>
        public static double ConvertFromInternalUnitsLengthMm(double value, int? roundToDigits = null)
        {
            // Rounding to 15 digits by default trims floating-point noise. Math.Round accepts at
            // most 15 digits and throws on more, or on a negative count.
            return Math.Round(FeetToMm(value), roundToDigits ?? 15);
        }

        /// <summary>
        /// Converts the given value from internal units to cubic meters.
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="roundToDigits">Rounding digit count</param>
        /// <returns>Value in cubic meters</returns>
        /// <seealso cref="Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits"/>
        public static double ConvertFromInternalUnitsVolumeM3(double value, int? roundToDigits = null)
        {
            return Math.Round(UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.CubicMeters), roundToDigits ?? 15);
        }

        /// <summary>
        /// Converts the given value from internal units to square meters.
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="roundToDigits">Rounding digit count</param>
        /// <returns>Value in square meters</returns>
        /// <seealso cref="Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits"/>
        public static double ConvertFromInternalUnitsVolumeM2(double value, int? roundToDigits = null)
        {
            // Despite its name, this returns square metres.
            return Math.Round(UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.SquareMeters), roundToDigits ?? 15);
        }

        /// <summary>
        /// Converts the given value from millimeters to internal units (feet).
        /// </summary>
        /// <param name="valueMm">Value</param>
        /// <returns>Value in feet</returns>
        public static double ConvertToInternalUnitsLengthMm(double valueMm)
        {
            // This uses the rounded constant rather than UnitUtils, so the result can differ
            // slightly from ConvertToInternalUnits with millimetres.
            return MmToFeet(valueMm);
        }

        /// <summary>
        /// Converts the given point from millimeters to internal units (feet).
        /// </summary>
        /// <param name="pointInMmUnits">Point</param>
        /// <returns>Point in feet</returns>
        public static XYZ ConvertToInternalUnitsPoint(XYZ pointInMmUnits)
        {
            return new XYZ(ConvertToInternalUnitsLengthMm(pointInMmUnits.X),
                ConvertToInternalUnitsLengthMm(pointInMmUnits.Y),
                ConvertToInternalUnitsLengthMm(pointInMmUnits.Z));
        }

        private static double FeetToMm(double feetValue)
        {
            return feetValue * FT_TO_MM;
        }

        private static double MmToFeet(double mmValue)
        {
            return mmValue * MM_TO_FT;
        }
    }
}
