/*
 * Holds the structural elements gathered from a model, one list per kind, together with the
 * measured extraction time per kind. After collection, GetExtractInformation pairs each kind's
 * element count with its time, keyed by the entity type identifiers the service expects. Doors and
 * windows share one list, so their counts come from each item's runtime type.
 */
using System.Collections.Generic;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Structures;

namespace TORLENIX.QuariLia.Common.Model
{
  public class StructureCollectionResult
  {
    public List<McWall> Walls { get; set; } = new List<McWall>();
    // Get all Unconnected openings, those will be Doors or Windows.
    public List<McUnconnectedOpening> WindowsAndDoors { get; set; } = new List<McUnconnectedOpening>();
    public List<McColumn> Columns { get; set; } = new List<McColumn>();
    public List<McCurtainWall> CurtainWalls { get; set; } = new List<McCurtainWall>();
    public List<McStair> Stairs { get; set; } = new List<McStair>();
    public List<McSlab> Floors { get; set; } = new List<McSlab>();
    public List<McRoof> Ceilings { get; set; } = new List<McRoof>();
    public List<McBeam> Beams { get; set; } = new List<McBeam>();
    /// <summary>
    /// Keyed by the MC3EntityTypeId constants used in GetExtractInformation; a kind with no entry
    /// reports 0.0 seconds rather than failing.
    /// </summary>
    public Dictionary<string, double> ExtractTimes = new Dictionary<string, double>();
    /// <summary>
    /// Looks up the stored time for the key and pairs it with the count given by the caller; for
    /// example, ExtractTimes {"mcWall": 1.5} with 3 walls gives mcWall → {ElementCount 3,
    /// CollectAndCheckTimeSeconds 1.5}.
    /// </summary>
    private KeyValuePair<string, EntityClassCollectInformation> GetExtractInformationForStructureType(string structureType, int count)
    {
      double extractTimeSeconds = ExtractTimes.TryGetValue(structureType, out var getValue) ? getValue : 0.0;
      return new KeyValuePair<string, EntityClassCollectInformation>(structureType, new EntityClassCollectInformation()
      {
        CollectAndCheckTimeSeconds = extractTimeSeconds,
        ElementCount = count
      });
    }
    /// <summary>
    /// Always returns all nine keys, even for kinds with no elements. Openings that are neither
    /// McUnconnectedWindow nor McUnconnectedDoor are counted under no key. The keys are distinct
    /// constants, so ToDictionary does not meet a duplicate.
    /// </summary>
    public Dictionary<string, EntityClassCollectInformation> GetExtractInformation()
    {
      return new List<KeyValuePair<string, EntityClassCollectInformation>>()
          {
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.Wall, Walls.Count),
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.Window, WindowsAndDoors.Count(x => x is McUnconnectedWindow)),
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.Door, WindowsAndDoors.Count(x => x is McUnconnectedDoor)),
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.Column, Columns.Count),
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.CurtainWall, CurtainWalls.Count),
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.Stair, Stairs.Count),
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.Slab, Floors.Count),
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.Roof, Ceilings.Count),
              GetExtractInformationForStructureType(TORLENIX.QuariLia.Common.Enums.MC3EntityTypeId.Beam, Beams.Count),
          }.ToDictionary(x => x.Key, x => x.Value);
    }
  }
}
