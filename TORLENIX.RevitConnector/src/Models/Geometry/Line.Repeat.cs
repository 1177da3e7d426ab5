/*
 * Holds an optional start and end point as Revit XYZ values; this type is separate from Revit's
 * own Line class.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    public class Line
    {
        public XYZ? StartPoint { get; set; }
        public XYZ? EndPoint { get; set; }
    }
}
