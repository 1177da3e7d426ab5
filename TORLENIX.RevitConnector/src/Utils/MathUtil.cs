namespace TORLENIX.RevitConnector.Utils
{
    public static class MathUtil
    {
        /// <summary>
        /// The tolerance Revit uses when it compares numbers.
        /// </summary>
        public const double Tolerance = 1.0e-9;

        public static bool IsAlmostZero(this double value) => Math.Abs(value) < Tolerance;
    }
}
