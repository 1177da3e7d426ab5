/*
 * Holds optional Revit geometry for a beam axis: the axis curve, a local coordinate transform, a
 * length in millimetres, a centre point, a direction and a normal, all null until assigned.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    public class BeamAxisInfo
    {
        public BeamAxisInfo()
        {
            Axis = null;
            LcsAsTransform = null;
            AxisDirection = null;
            AxisNormal = null;
        }

        public Curve? Axis { get; set; }

        public Transform? LcsAsTransform { get; set; }

        public double? LengthMm { get; set; }

        public XYZ? CenterPoint { get; set; }

        public XYZ? AxisDirection { get; set; }

        public XYZ? AxisNormal { get; set; }
    }
}
