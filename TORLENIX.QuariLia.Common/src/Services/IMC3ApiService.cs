/*
 * The calls of the TORLENIX API service that the connector makes: users, projects, teams and
 * design models, reads of design model entities, and the uploads of structures, spaces, MEP
 * elements, statistics and import files. MC3ApiService implements it.
 */
using System;
using System.Collections.Generic;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.QuariLia.Common.Utils;

namespace TORLENIX.QuariLia.Common.Services
{
    /// <summary>
    /// Every member except SetProjectSource reports success through its bool return and passes
    /// results back through out parameters (one uses ref), with an OperationResult alongside. Check
    /// the return before reading the out values, because the signatures say nothing about what
    /// those values hold after a failure.
    /// </summary>
    public interface IMC3ApiService
    {
        /// <summary>
        /// Returns nothing and reports no failure, unlike every other member here.
        /// </summary>
        void SetProjectSource(ProjectSourceId projectSource);
        bool GetMC3User(out User user, OperationResult operationResult);
        bool GetPOLUser(out User user, OperationResult operationResult);
        bool GetDefaultSubscription(out Subscription subscription, OperationResult operationResult);
        bool GetMC3Projects(out List<ProjectInfo> projects, OperationResult operationResult);
        bool GetPOLProjects(string email, out List<ProjectInfo> projects, OperationResult operationResult);
        bool CreateProject(string subscriptionId, string name, string description, string id, string userId, out ProjectInfo projectInfo, OperationResult operationResult);
        bool GetTeams(string projectId, out List<TeamInfo> teams, OperationResult operationResult);
        /// <summary>
        /// teamId, disciplineId and operationResult default to null, so a call can pass just
        /// projectId and the out list. To pass operationResult alone, name the argument.
        /// </summary>
        bool GetDesignModels(string projectId, out List<DesignModelInfo> designModels, string teamId = null, string disciplineId = null, OperationResult operationResult = null);
        bool CreateDesignModel(string projectId, string teamId, string name, string description, string user, out DesignModel designModel, OperationResult operationResult);
        bool CreateModelHeader(string designModelId, string user, OperationResult operationResult);
        bool GetArcModelIdOfDesignModel(string designModelId, int? revisionNumber, out string version, OperationResult operationResult);
        bool GetRevisions(string designModelId, out List<Revision> revisions, bool? userNames, OperationResult operationResult);
        bool GetStoreysFromDesignModel(string designModelId, out List<McBuildingStorey> storeys, int? revisionNumber, OperationResult operationResult);
        /// <summary>
        /// The list is typed as IMC3Entity, the only type McEntityConverter.CanConvert accepts.
        /// With that converter registered, each item is read as the class its entityType names, and
        /// an unknown entityType stops the read with a JsonSerializationException.
        /// </summary>
        bool GetEntitiesFromDesignModel(string designModelId, List<string> entityTypes, int? revisionNumber, out List<IMC3Entity> entities, OperationResult operationResult);
        bool GetSpaces(string designModelId, int? revisionNumber, out List<McSpace> spaces, OperationResult operationResult);
        /// <summary>
        /// McRiser is the class McEntityConverter gives a service unit whose fncId is RT_ROOT or
        /// BS_ROOT.
        /// </summary>
        bool GetRisers(string designModelId, int? revisionNumber, out List<McRiser> risers, OperationResult operationResult);
        bool GetServiceRoutes(string designModelId, int? revisionNumber, out List<McServiceRoute> routes, OperationResult operationResult);
        bool GetServiceAhus(string designModelId, int? revisionNumber, out List<McServiceAhu> ahus, OperationResult operationResult);
        bool GetServiceHeatingUnits(string designModelId, int? revisionNumber, out List<McServiceHeatingUnit> units, OperationResult operationResult);
        bool GetServiceCoolingUnits(string designModelId, int? revisionNumber, out List<McServiceCoolingUnit> units, OperationResult operationResult);
        /// <summary>
        /// Unlike its siblings, components is passed by ref. The caller must assign the variable
        /// before calling, and the implementation may read that list or replace it.
        /// </summary>
        bool GetServiceComponents(string designModelId, int? revisionNumber, ref List<McServiceComponent> components, OperationResult operationResult);
        bool GetServiceSwitchboards(string designModelId, int? revisionNumber, out List<McServiceSwitchboard> switchboards, OperationResult operationResult);
        bool GetServiceAreas(string designModelId, int? revisionNumber, out List<McServiceArea> serviceAreas, OperationResult operationResult);
        bool GetCableTraySeries(string designModelId, int? revisionNumber, out List<McCableTraySeries> series, OperationResult operationResult);
        bool GetCableTraySegments(string designModelId, int? revisionNumber, out List<McCableTraySegment> segments, OperationResult operationResult);
        bool CreateOrGetContainer(string projectId, string name, out ContainerHeader container, OperationResult operationResult);
        bool UploadStoreysAndSpaces(string folderId, List<McBuildingStorey> buildingStoreys, List<McSpace> spaces, out Container container, out double uploadTimeSeconds, OperationResult operationResult);
        bool UploadStructures(string folderId, List<McBuildingStorey> buildingStoreys, StructureCollectionResult structures, out Dictionary<string, EntityUploadInformation> uploadInformation, OperationResult operationResult);
        /// <summary>
        /// operationResult is optional here and in UploadExportStatistics, so these two can be
        /// called without one.
        /// </summary>
        bool MarkAsReady(string projectId, string containerId, string rvtFileName, DateTime revitFileSaveTime, EntityTypeSummary entityTypeSummary, OperationResult operationResult = null);
        bool UploadMEPElements(string designModelId, string revisionDescription, bool isPublic, List<IMC3Entity> entities, string user, out EntityUploadInformation uploadInfo, OperationResult operationResult);
        /// <summary>
        /// The deleted count comes back as an int out value. The parameter order differs from
        /// UploadMEPElements: here entities comes before revisionDescription, so a positional call
        /// copied from one method to the other will not line up.
        /// </summary>
        bool DeleteMEPElements(string designModelId, List<IMC3Entity> entities, string revisionDescription, bool isPublic, string user, out int deletedElements, OperationResult operationResult);
        bool UploadExportStatistics(Statistics statistics, OperationResult operationResult = null);
        bool GetImportInfo(string projectId, string importId, out ImportInfo importInfo, OperationResult operationResult);
        /// <summary>
        /// The file contents arrive whole in one byte array, so memory use grows with the file
        /// size.
        /// </summary>
        bool DownloadFile(string projectId, string importId, out byte[] importData, OperationResult operationResult);
        bool UploadImportFile(string projectId, string fileType, string fileSize, string fileName, byte[] fileData, out ImportInfo importInfo, OperationResult operationResult);
    }
}
