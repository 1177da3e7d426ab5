/*
 * Moves points between Revit and the MC3 API. ActiveProjectTransform takes Revit internal
 * coordinates (feet) into the project frame the API uses, so points going out are transformed and
 * then converted into the unit given (millimetres when none is given); points coming in are
 * converted from the unit given into feet and then taken back through the inverse transform.
 * Directions are only rotated.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.RevitConnector.Utils
{
    public static class MC3GeometryUtils
    {
        private static Transform ProjectTransform => RevitConnector.Instance.ActiveProjectTransform;

        public static XYZ CreateTransformedXYZ(this GmPoint point, ForgeTypeId unitType)
        {
            var internalPoint = new XYZ(UnitUtils.ConvertToInternalUnits(point.X, unitType),
                UnitUtils.ConvertToInternalUnits(point.Y, unitType),
                UnitUtils.ConvertToInternalUnits(point.Z, unitType));
            return ProjectTransform.Inverse.OfPoint(internalPoint);
        }

        public static XYZ CreateTransformedVector(this GmPoint vector) =>
            ProjectTransform.Inverse.OfVector(new XYZ(vector.X, vector.Y, vector.Z));

        /// <summary>
        /// A null normal leaves UpDirection out.
        /// </summary>
        public static Position CreateTransformedPosition(this XYZ point, XYZ direction, XYZ normal = null, ForgeTypeId unitType = null)
        {
            return new Position
            {
                Point = ToGmPoint(ProjectTransform.OfPoint(point), unitType ?? UnitTypeId.Millimeters),
                Direction = ToGmPoint(ProjectTransform.OfVector(direction), null),
                UpDirection = normal == null ? null : ToGmPoint(ProjectTransform.OfVector(normal), null)
            };
        }

        public static Gm2dPoint CreateTransformedGm2dPoint(XYZ point, ForgeTypeId unitType)
        {
            var apiPoint = ToGmPoint(ProjectTransform.OfPoint(point), unitType);
            return new Gm2dPoint { X = apiPoint.X, Y = apiPoint.Y };
        }

        private static GmPoint ToGmPoint(XYZ xyz, ForgeTypeId unitType) => unitType == null
            ? new GmPoint(xyz.X, xyz.Y, xyz.Z)
            : new GmPoint(UnitUtils.ConvertFromInternalUnits(xyz.X, unitType),
                UnitUtils.ConvertFromInternalUnits(xyz.Y, unitType),
                UnitUtils.ConvertFromInternalUnits(xyz.Z, unitType));
    }
}
