/*
 * Extension forms of the static helpers in RevitParameterUtils, RevitUnitUtils, RevitGeometryUtils
 * and RevitUtils, as the services call them on elements, points, numbers and point lists. Each one
 * passes its receiver on as the helper's first argument; a mesh's points come back as vertices.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.RevitConnector.Utils
{
    public static class RevitUtilsExtensions
    {
        #region Element

        public static string GetElementExportId(this Element element) => RevitUtils.GetElementExportId(element);

        public static List<Solid> GetElementSolids(this Element element) => RevitGeometryUtils.GetElementSolids(element);

        public static bool ParameterExists(this Element element, string parameterName) =>
            RevitParameterUtils.ParameterExists(element, parameterName);

        public static double GetDoubleParameter(this Element element, BuiltInParameter parameter, double defaultValue = 0) =>
            RevitParameterUtils.GetDoubleParameter(element, parameter, defaultValue);

        public static double GetDoubleParameter(this Element element, string parameter, ForgeTypeId unitTypeId) =>
            RevitParameterUtils.GetDoubleParameter(element, parameter, unitTypeId, 0);

        public static double GetDoubleParameter(this Element element, Guid parameter, ForgeTypeId unitTypeId) =>
            RevitParameterUtils.GetDoubleParameter(element, parameter, unitTypeId, 0);

        public static double GetDoubleLengthParameterMm(this Element element, BuiltInParameter parameter) =>
            RevitParameterUtils.GetDoubleLengthParameterMm(element, parameter, 0);

        public static int GetIntegerParameter(this Element element, BuiltInParameter parameter, int defaultValue) =>
            RevitParameterUtils.GetIntegerParameter(element, parameter, defaultValue);

        public static int GetIntegerParameter(this Element element, string parameter, int defaultValue = 0) =>
            RevitParameterUtils.GetIntegerParameter(element, parameter, defaultValue);

        public static string GetStringParameter(this Element element, BuiltInParameter parameter, string defaultValue) =>
            RevitParameterUtils.GetStringParameter(element, parameter, defaultValue);

        public static ElementId GetElementIdParameter(this Element element, BuiltInParameter parameter) =>
            RevitParameterUtils.GetElementIdParameter(element, parameter);

        public static void SetDoubleParameter(this Element element, BuiltInParameter parameter, double value) =>
            RevitParameterUtils.SetDoubleParameter(element, parameter, value);

        public static void SetDoubleParameter(this Element element, BuiltInParameter parameter, double value, ForgeTypeId unit) =>
            RevitParameterUtils.SetDoubleParameter(element, parameter, value, unit);

        public static void SetDoubleParameter(this Element element, Guid parameter, double value, ForgeTypeId unit) =>
            RevitParameterUtils.SetDoubleParameter(element, parameter, value, unit);

        public static void SetDoubleFamilyParameter(this Element element, string parameterName, double value, ForgeTypeId unit) =>
            RevitParameterUtils.SetDoubleFamilyParameter(element, parameterName, value, unit);

        public static void SetElementIdParameter(this Element element, BuiltInParameter parameter, ElementId value) =>
            RevitParameterUtils.SetElementIdParameter(element, parameter, value);

        public static void SetIntegerParameter(this Element element, BuiltInParameter parameter, int value) =>
            RevitParameterUtils.SetIntegerParameter(element, parameter, value);

        public static void SetIntegerParameter(this Element element, string parameterName, int value) =>
            RevitParameterUtils.SetIntegerParameter(element, parameterName, value);

        public static void SetStringParameter(this Element element, Guid parameter, string value) =>
            RevitParameterUtils.SetStringParameter(element, parameter, value);

        public static void SetStringParameter(this Element element, string parameterName, string value) =>
            RevitParameterUtils.SetStringParameter(element, parameterName, value);

        #endregion

        #region Points, numbers and geometry

        public static XYZ WithZ(this XYZ point, double z) => new(point.X, point.Y, z);

        public static XYZ ConvertToPointInMm(this XYZ pointInInternalUnits, int? roundToDigits = null) =>
            RevitUnitUtils.ConvertToPointInMm(pointInInternalUnits, roundToDigits);

        public static XYZ GetGlobalPointMm(this XYZ localPoint, Transform transform, Func<XYZ, XYZ> pointTranslateFunc = null) =>
            RevitGeometryUtils.GetGlobalPointMm(localPoint, transform, pointTranslateFunc);

        public static double ConvertFromInternalUnitsLengthMm(this double value) => RevitUnitUtils.ConvertFromInternalUnitsLengthMm(value);

        public static double ConvertFromInternalUnitsVolumeM2(this double value) => RevitUnitUtils.ConvertFromInternalUnitsVolumeM2(value);

        public static double ConvertFromInternalUnitsVolumeM3(this double value) => RevitUnitUtils.ConvertFromInternalUnitsVolumeM3(value);

        public static TriangleMesh CreateTriangleMesh(this List<XYZ> vertices, List<int> triangleIndices, Rgb color = null) =>
            RevitGeometryUtils.CreateTriangleMesh(vertices, triangleIndices, color);

        public static List<XYZ> GetTriangleMeshCoordinatesAsVertices(this TriangleMesh triangleMesh) =>
            triangleMesh.Points.Chunk(3).Select(coordinates => new XYZ(coordinates[0], coordinates[1], coordinates[2])).ToList();

        public static List<XYZ> TransformGlobalToLocalCoordinatesWithOriginAndAngle(this List<XYZ> globalPoints, XYZ localOrigin, double localAngleRadians) =>
            RevitGeometryUtils.TransformGlobalToLocalCoordinatesWithOriginAndAngle(globalPoints, localOrigin, localAngleRadians);

        public static List<XYZ> TransformGlobalToLocalCoordinatesWithTransform(this List<XYZ> globalPoints, Transform transform) =>
            RevitGeometryUtils.TransformGlobalToLocalCoordinatesWithTransform(globalPoints, transform);

        public static bool HasSolidCurveIntersection(this List<Solid> solids, Curve curve) => RevitGeometryUtils.HasSolidCurveIntersection(solids, curve);

        public static Transform GetHighestTransform(this GeometryElement geometryElement) => RevitGeometryUtils.GetHighestTransform(geometryElement);

        public static Rgb GetElementColorAndOpacity(this GeometryElement geometryElement, Document document) =>
            RevitUtils.GetElementColorAndOpacity(geometryElement, document);

        #endregion
    }
}
