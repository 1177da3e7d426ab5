/*
 * Carries an exported storey with its source level and flags; the constructor turns missing flags
 * into false, so a storey built from the API model alone has no level, is neither a building
 * storey nor structural, and has height 0.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Common;

namespace TORLENIX.RevitConnector.Models.TORLENIX;

public class BuildingStoreyData
{
    public BuildingStoreyData(McBuildingStorey mcBuildingStorey, Level level = null, bool? isBuildingStorey = null, bool? isStructural = null, double storeyHeight_mm = 0)
    {
        BuildingStorey = mcBuildingStorey;
        Level = level;
        IsBuildingStory = isBuildingStorey ?? false;
        IsStructural = isStructural ?? false;
        StoreyHeight_mm = storeyHeight_mm;
    }

    public McBuildingStorey BuildingStorey { get; internal set; }
    public Level Level { get; set; }
    public bool IsBuildingStory { get; set; }
    public bool IsStructural { get; set; }
    public double StoreyHeight_mm { get; set; }
}
