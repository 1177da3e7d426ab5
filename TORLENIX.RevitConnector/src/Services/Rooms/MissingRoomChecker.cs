/*
 * Finds enclosed plan areas that have no room, for every phase and every level marked as a
 * building storey. Storeys come from the level service, the plan topology of each level-phase pair
 * is read, and circuits with no room located and at least one side are kept. The work runs inside
 * a transaction that is rolled back, so nothing done while reading is kept in the model. The same
 * area can appear once per phase.
 */
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using TORLENIX.RevitConnector.Interfaces.Rooms;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.TORLENIX;

namespace TORLENIX.RevitConnector.Services.Rooms
{
    public class MissingRoomChecker : IMissingRoomChecker
    {
        private readonly ILevelService _levelService;

        public MissingRoomChecker(ILevelService levelService)
        {
            _levelService = levelService;
        }

        public List<PlanCircuit> CheckMissingRooms(Document document)
        {
            List<BuildingStoreyData> storeys = _levelService.ExtractBuildingStories(document, null);

            using Transaction trx = new Transaction(document);
            trx.Start("Missing room check");

            List<PlanCircuit> results = document.Phases.Cast<Phase>()
                .SelectMany(phase => GetMissingRoomsWithPhase(phase, document, storeys)).ToList();


            trx.RollBack();
            return results;
        }

        private List<PlanCircuit> GetMissingRoomsWithPhase(Phase phase, Document document,
            List<BuildingStoreyData> storeys)
        {
            return storeys.Where(storey => storey.IsBuildingStory)
                .SelectMany(storey => GetMissingRoomsInStorey(storey, phase, document)).ToList();
        }

        private List<PlanCircuit> GetMissingRoomsInStorey(BuildingStoreyData storeyData, Phase phase,
            Document document)
        {
            var planTopology = document.get_PlanTopology(storeyData.Level, phase);
            // SideNum > 0 drops circuits that have no bounding sides.
            return planTopology.Circuits.Cast<PlanCircuit>()
                .Where(circuit => !circuit.IsRoomLocated && circuit.SideNum > 0).ToList();
        }
    }
}
