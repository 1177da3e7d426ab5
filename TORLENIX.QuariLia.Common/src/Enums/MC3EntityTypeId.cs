/*
 * Entity type identifiers the service expects, grouped by domain. The building and structure ids
 * also serve as keys for per-kind extraction statistics in StructureCollectionResult.
 */
namespace TORLENIX.QuariLia.Common.Enums
{
  public struct MC3EntityTypeId
  {
    /// <summary>
    /// Model header, storeys, spaces and building structures.
    /// </summary>
    public const string ModelHdr = "mcModelHdr";
    public const string BuildingStorey = "mcBuildingStorey";
    public const string Space = "mcSpace";
    public const string Beam = "mcBeam";
    public const string Column = "mcColumn";
    public const string CurtainWall = "mcCurtainWall";
    public const string Door = "mcDoor";
    public const string Roof = "mcRoof";
    public const string Slab = "mcSlab";
    public const string Stair = "mcStair";
    public const string Wall = "mcWall";
    public const string Window = "mcWindow";
    public const string Shaft = "mcShaft";
    public const string TechArea = "mcTechArea";

    /// <summary>
    /// Service units and service routes.
    /// </summary>
    public const string ServiceUnit = "mcServiceUnit";
    public const string SrvRoute = "mcSrvRoute";

    /// <summary>
    /// Ventilation networks and parts, including air handling units, climate beams and fan coil
    /// units.
    /// </summary>
    public const string VentNetwork = "mcVentNetwork";
    public const string VentAhu = "mcAHU";
    public const string VentTrm = "mcVentTrm";
    public const string VentCom = "mcVentCom";
    public const string VentFit = "mcVentFit";
    public const string VentSeg = "mcVentSeg";
    public const string ClimateBeam = "mcClimateBeam";
    public const string FanCoilUnit = "mcFCU";

    /// <summary>
    /// Heating and cooling piping networks and parts, including manifolds and shunts.
    /// </summary>
    public const string PipeNetwork = "mcPipeNetwork";
    public const string PipeTrm = "mcPipeTrm";
    public const string PipeCom = "mcPipeCom";
    public const string PipeFit = "mcPipeFit";
    public const string PipeSeg = "mcPipeSeg";
    public const string PipeManifold = "mcPipeMfd";
    public const string PipeShunt = "mcPipeShunt";
    public const string PipeHCU = "mcHCU";

    /// <summary>
    /// Drainage networks and parts.
    /// </summary>
    public const string DrainageNetwork = "mcDrgeNetwork";
    public const string DrainageTrm = "mcDrgeTrm";
    public const string DrainageCom = "mcDrgeCom";
    public const string DrainageFit = "mcDrgeFit";
    public const string DrainageSeg = "mcDrgeSeg";
  }
}
