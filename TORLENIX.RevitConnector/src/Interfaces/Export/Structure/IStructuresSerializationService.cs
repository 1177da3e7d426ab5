/*
 * Serializes storeys, rooms and structures to a temporary JSON file and returns a string.
 */
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.RevitConnector.Models.TORLENIX;

namespace TORLENIX.RevitConnector.Interfaces.Export.Structure;

public interface IStructuresSerializationService
{

    string SerializeToTempJsonFile(List<BuildingStoreyData> storeys, List<SpaceData> rooms, StructureCollectionResult structures);

}
