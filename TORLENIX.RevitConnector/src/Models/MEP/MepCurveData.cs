/*
 * Carries the data for one MEP curve: id, system type, size, end points, level, type and
 * insulation. Level and serie ids default to InvalidElementId, while SystemTypeId,
 * InsulationSerieId, UpDirection and ExistingCurve stay null until set.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.MEP;

namespace TORLENIX.RevitConnector.Models.MEP
{
    public class MepCurveData
    {
        public string EntityId { get; set; } = string.Empty;
        public ElementId SystemTypeId { get; set; }
        public PortSize Size { get; set; } = new();
        public XYZ StartPoint { get; set; } = XYZ.Zero;
        public XYZ EndPoint { get; set; } = XYZ.Zero;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId SerieId { get; set; } = ElementId.InvalidElementId;
        public ElementId InsulationSerieId { get; set; }
        public double InsulationThickness { get; set; }
        public double? AngleInXyPlane { get; set; } = null;
        public XYZ UpDirection { get; set; } = null;
        public MEPCurve ExistingCurve { get; set; } = null;
    }
}
