/*
 * Holds a beam's axis curve, local coordinate transform, optional length, centre point, axis
 * direction and normal; every reference stays null until a caller fills it, so readers must check
 * first.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    public class BeamAxisInfo
    {
        public BeamAxisInfo()
        {
            this.Axis = null;
            this.LcsAsTransform = null;
            this.AxisDirection = null;
            this.AxisNormal = null;
        }
    
        public Curve Axis { get; set; }
        public Transform LcsAsTransform { get; set; }
        public double? LengthMm { get; set; }
        public XYZ CenterPoint { get; set; }
        public XYZ AxisDirection { get; set; }
        public XYZ AxisNormal { get; set; }
    }
}
