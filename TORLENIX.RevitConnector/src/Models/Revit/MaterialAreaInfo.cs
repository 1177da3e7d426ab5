using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Models.Revit;

/// <summary>
/// Material properties for revit materials
/// </summary>
public class MaterialAreaInfo
{
    /// <summary>
    /// Material
    /// </summary>
    public Material Material { get; set; }
    /// <summary>
    /// Id of TORLENIX entity
    /// </summary>
    public long MaterialId { get; set; } 
    /// <summary>
    /// Area
    /// </summary>
    public double Area { get; set; }
}
