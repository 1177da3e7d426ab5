/*
 * Holds a bare start and end point; Polygon writes Revit's Line fully qualified because this class
 * shares the name.
 */
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Models.Geometry
{
    public class Line
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
    }
}
