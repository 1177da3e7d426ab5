using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.RevitConnector.Interfaces.Revit;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.Revit
{
    /// <summary>
    /// Maps MEP systems to service type ids by the classification of their system type, and splits
    /// the duct and hydronic system types into supply and return, the same classifications the
    /// riser import sorts existing elements by.
    /// </summary>
    public class RevitSystemService : IRevitSystemService
    {
        private readonly IRevitProject _revitProject;

        public RevitSystemService(IRevitProject revitProject)
        {
            _revitProject = revitProject;
        }

        /// <summary>
        /// Heating and cooling share the hydronic classifications, so a hydronic system type counts
        /// as cooling only when it is the one chosen for cooling in the project's pipe systems. An
        /// unmapped classification gives an empty id.
        /// </summary>
        public string GetServiceTypeId(MEPSystem system)
        {
            MEPSystemType systemType = system.Document.GetElement(system.GetTypeId()) as MEPSystemType;

            switch (systemType?.SystemClassification)
            {
                case MEPSystemClassification.SupplyAir:
                    return "HVAC_V_SA";
                case MEPSystemClassification.ReturnAir:
                case MEPSystemClassification.ExhaustAir:
                    return "HVAC_V_EA";
                case MEPSystemClassification.SupplyHydronic:
                    return IsPipeSystem(systemType, "CoolingSupply") ? "HVAC_CS" : "HVAC_HS";
                case MEPSystemClassification.ReturnHydronic:
                    return IsPipeSystem(systemType, "CoolingReturn") ? "HVAC_CR" : "HVAC_HR";
                case MEPSystemClassification.Sanitary:
                    return "HVAC_D"; // Pipe for discharge water
                default:
                    return string.Empty;
            }
        }

        public void GetRevitDuctSystemTypes(Document document, out List<MEPSystemType> supplyTypes, out List<MEPSystemType> returnTypes)
        {
            var systemTypes = new FilteredElementCollector(document).OfClass(typeof(MechanicalSystemType)).Cast<MEPSystemType>().ToList();
            supplyTypes = systemTypes.Where(x => x.SystemClassification == MEPSystemClassification.SupplyAir).ToList();
            returnTypes = systemTypes.Where(x => x.SystemClassification == MEPSystemClassification.ReturnAir).ToList();
        }

        public void GetRevitHydronicSystemTypes(Document document, out List<MEPSystemType> supplyTypes, out List<MEPSystemType> returnTypes)
        {
            var systemTypes = new FilteredElementCollector(document).OfClass(typeof(PipingSystemType)).Cast<MEPSystemType>().ToList();
            supplyTypes = systemTypes.Where(x => x.SystemClassification == MEPSystemClassification.SupplyHydronic).ToList();
            returnTypes = systemTypes.Where(x => x.SystemClassification == MEPSystemClassification.ReturnHydronic).ToList();
        }

        private bool IsPipeSystem(MEPSystemType systemType, string key)
        {
            var projectInfo = _revitProject.GetProjectInfo(systemType.Document);
            return projectInfo != null && projectInfo.PipeSystems.TryGetValue(key, out var uniqueId) && uniqueId == systemType.UniqueId;
        }
    }
}
