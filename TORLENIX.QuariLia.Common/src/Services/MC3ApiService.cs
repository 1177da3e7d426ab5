/*
 * Wraps a remote model API behind synchronous, bool-returning methods: each call runs an async
 * client method through AsyncHelpers.RunSync, passes the response through CheckApiResponse, and
 * puts the payload in an out parameter. Failures never throw to the caller; HTTP errors and caught
 * exceptions are added as error messages to the optional OperationResult, and the method returns
 * false. Two clients are built from the same URL and token, and the ApiClient property picks one
 * per call from the mutable project source, so SetProjectSource redirects every later request.
 * Uploads of MEP elements follow a strict order: start a transaction, delete the listed element
 * types, upsert batches, then end it or abort it. Structure uploads zip the entities to JSON, post
 * them as a container, then update that container with the building storeys.
 */
using TORLENIX.QuariLia.ApiClient.Client;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.ApiClient.Model.Statistics;
using TORLENIX.QuariLia.ApiClient.Model.Structures;
using TORLENIX.QuariLia.Common.Enums;
using TORLENIX.QuariLia.Common.Extensions;
using TORLENIX.QuariLia.Common.Model;
using TORLENIX.QuariLia.Common.Utils;
using MC3Client = TORLENIX.QuariLia.ApiClient.Client.MC3ApiClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace TORLENIX.QuariLia.Common.Services
{
    public partial class MC3ApiService : IMC3ApiService
    {
        /// <summary>
        /// The two clients differ only in the boolean passed to their constructor; neither is used
        /// directly by the public methods, which go through ApiClient instead.
        /// </summary>
        private MC3Client _mc3Client;
        private MC3Client _polClient;

        /// <summary>
        /// Decides which client ApiClient returns; it is read on every call, so changing it through
        /// SetProjectSource affects every request made afterwards.
        /// </summary>
        private ProjectSourceId _projectSource;

        /// <summary>
        /// Reads URL, token and source from the config service once, at construction; later changes
        /// to the config are not seen, except for the source set through SetProjectSource.
        /// </summary>
        public MC3ApiService(IMC3ApiConfigService config)
        {
            _mc3Client = new MC3Client(config.ApiUrl, config.AccessToken, true);
            _polClient = new MC3Client(config.ApiUrl, config.AccessToken, false);
            _projectSource = config.ProjectSource;
        }

        public MC3ApiService(string apiUrl, string accessToken, ProjectSourceId projectSource)
        {
            _mc3Client = new MC3Client(apiUrl, accessToken, true);
            _polClient = new MC3Client(apiUrl, accessToken, false);
            _projectSource = projectSource;
        }

        /// <summary>
        /// Every API call in this class goes through this property, so the ProjectOnline source
        /// routes to _polClient and any other source value routes to _mc3Client.
        /// </summary>
        private MC3Client ApiClient
        {
            get
            {
                return _projectSource == ProjectSourceId.ProjectOnline
                    ? _polClient
                    : _mc3Client;
            }
        }

        /// <summary>
        /// Changes only the routing state; the two clients and their credentials stay the same.
        /// </summary>
        public void SetProjectSource(ProjectSourceId projectSource)
        {
            _projectSource = projectSource;
        }

        /// <summary>
        /// Returns true only when a subscription was found. The two sources use different endpoints
        /// and the ProjectOnline branch builds Subscription objects itself. A failed call, a null
        /// list or an empty list all return false with subscription left null.
        /// </summary>
        public bool GetDefaultSubscription(out Subscription subscription, OperationResult operationResult)
        {
            subscription = null;

            if (_projectSource == ProjectSourceId.ProjectOnline)
            {
                // GetAccounts is called but not shown in this class; its failure, or an empty
                // account list, ends the method before any mapping.
                if (!GetAccounts(out List<TORLENIX.QuariLia.ApiClient.Model.ProjectOnline.Account> accounts, operationResult)
                    || accounts == null || accounts.Count == 0)
                {
                    return false;
                }

                // Each account becomes a Subscription with its Id as text and the fixed entity
                // type "mcSubscription"; only the first account in server order is kept, since
                // accounts carry no default flag here.
                subscription = accounts
                    .Select(x => new Subscription { EntityId = x.Id.ToString(), EntityType = "mcSubscription", Name = x.Name })
                    .FirstOrDefault();
            }
            else
            {
                if (!GetSubscriptions(out List<Subscription> subs, operationResult)
                    || subs == null || subs.Count == 0)
                {
                    return false;
                }

                // A descending sort on IsDefault puts true before false, and the sort is stable,
                // so the first default subscription in server order wins; if none is marked
                // default, the first in the list is returned.
                subscription = subs
                    .OrderByDescending(s => s.IsDefault)
                    .FirstOrDefault();
            }

            return subscription != null;
        }

        /// <summary>
        /// A null user is sent as an empty string. The TeamInfo response is copied field by field
        /// into a new Team, so only TeamId, DisciplineId, Name and Description are carried over.
        /// </summary>
        public bool CreateTeam(string subscriptionId, string disciplineId, string name, string description, string user, out Team team, OperationResult operationResult)
        {
            team = null;
            try
            {
                ApiResponse<TeamInfo> postResponse = AsyncHelpers.RunSync(() => ApiClient.PostTeamAsync(subscriptionId, disciplineId, name, description, user ?? string.Empty));
                if (CheckApiResponse(postResponse, out TeamInfo teamInfo, operationResult)
                    && teamInfo != null)
                {
                    team = new Team
                    {
                        TeamId = teamInfo.TeamId,
                        DisciplineId = teamInfo.DisciplineId,
                        Name = teamInfo.Name,
                        Description = teamInfo.Description
                    };

                    return true;
                }
            }
            catch (Exception e)
            {
                // The 0 code marks a client-side exception, as opposed to the HTTP status code
                // that CheckApiResponse records for a failed response.
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }
            return false;
        }

        /// <summary>
        /// Returns the server's DesignModel object unchanged; both a failed response and a null
        /// body give false with designModel left null.
        /// </summary>
        public bool CreateDesignModel(string projectId, string teamId, string name, string description, string user, out DesignModel designModel, OperationResult operationResult)
        {
            designModel = null;
            try
            {
                ApiResponse<DesignModel> postResponse = AsyncHelpers.RunSync(() => ApiClient.PostDesignModelAsync(projectId, teamId, name, description, user ?? string.Empty));
                if (CheckApiResponse(postResponse, out DesignModel dm, operationResult)
                   && dm != null)
                {
                    designModel = dm;
                    return true;
                }
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// teamId and disciplineId are optional narrowing filters passed straight to the client.
        /// </summary>
        public bool GetDesignModels(string projectId, out List<DesignModelInfo> designModels, string teamId = null, string disciplineId = null, OperationResult operationResult = null)
        {
            designModels = new List<DesignModelInfo>();
            try
            {
                ApiResponse<List<DesignModelInfo>> modelsResponse = AsyncHelpers.RunSync(() => ApiClient.GetDesignModelsAsync(projectId, teamId, disciplineId));
                // CheckApiResponse resets its out value to default first, so on a failed response
                // designModels ends up null rather than the empty list assigned above; callers
                // should not rely on a non-null list after false.
                return CheckApiResponse(modelsResponse, out designModels, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// userNames is forwarded as-is to the client; as with GetDesignModels, a failed response
        /// leaves revisions null, not empty.
        /// </summary>
        public bool GetRevisions(string designModelId, out List<Revision> revisions, bool? userNames, OperationResult operationResult)
        {
            revisions = new List<Revision>();
            try
            {
                ApiResponse<List<Revision>> response = AsyncHelpers.RunSync(() => ApiClient.GetRevisionsAsync(designModelId, userNames));
                return CheckApiResponse(response, out revisions, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// A null revisionNumber is passed through to the client unchanged; a failed response
        /// leaves classes null.
        /// </summary>
        public bool GetEntityClasses(string designModelId, int? revisionNumber, out List<string> classes, OperationResult operationResult)
        {
            classes = new List<string>();
            try
            {
                ApiResponse<List<string>> response = AsyncHelpers.RunSync(() => ApiClient.GetEntityClassesAsync(designModelId, revisionNumber));
                return CheckApiResponse(response, out classes, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Entity types are passed as given with no filter; with T set to IMC3Entity the cast in
        /// ExecuteGetEntityArray cannot fail.
        /// </summary>
        public bool GetEntitiesFromDesignModel(string designModelId, List<string> entityTypes, int? revisionNumber, out List<IMC3Entity> entities, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, entityTypes, null, revisionNumber, out entities, operationResult);
        }

        /// <summary>
        /// Requests only the "mcBuildingStorey" type; each returned entity must be an
        /// McBuildingStorey or the cast throws, which ExecuteGetEntityArray reports as an error and
        /// turns into false.
        /// </summary>
        public bool GetStoreysFromDesignModel(string designModelId, out List<McBuildingStorey> storeys, int? revisionNumber, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcBuildingStorey" }, null, revisionNumber, out storeys, operationResult);
        }

        /// <summary>
        /// The attachment is named by entity type, entity id and attachment name; a null byte array
        /// in a successful response still counts as failure.
        /// </summary>
        public bool GetAttachment(string designModelId, string entityType, string entityId, string attachmentName, int? revisionNumber, out byte[] attachment, OperationResult operationResult)
        {
            attachment = null;
            try
            {
                ApiResponse<byte[]> response = AsyncHelpers.RunSync(() => ApiClient.GetAttachmentAsync(designModelId, entityType, entityId, attachmentName, revisionNumber));

                if (CheckApiResponse(response, out byte[] temp, operationResult)
                    && temp != null)
                {
                    attachment = temp;
                    return true;
                }
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// The out value named version receives the ArcInfo.EntityId of the first model header, so
        /// true means a header existed and its ArcInfo carried a non-null id.
        /// </summary>
        public bool GetArcModelIdOfDesignModel(string designModelId, int? revisionNumber, out string version, OperationResult operationResult)
        {
            version = null;
            if (ExecuteGetEntityArray(designModelId, new List<string> { "mcModelHdr" }, null, revisionNumber, out List<McModelHdr> result, operationResult))
            {
                // Each null-conditional step covers a missing list, header or ArcInfo; any of them
                // gives null and thus a false return even though the fetch succeeded.
                version = result?.FirstOrDefault()?.ArcInfo?.EntityId;
                return version != null;
            }

            return false;
        }

        public bool GetSpaces(string designModelId, int? revisionNumber, out List<McSpace> spaces, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcSpace" }, null, revisionNumber, out spaces, operationResult);
        }

        public bool GetSpaceDefinitions(string designModelId, int? revisionNumber, out List<McSpaceDefinition> spaceDefs, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcSpaceDef" }, null, revisionNumber, out spaceDefs, operationResult);
        }

        /// <summary>
        /// This method and the three after it query the same "mcServiceUnit" type and differ only
        /// in the JSON filter on fncId, so the requested subtype is chosen by the filter value, not
        /// the entity type.
        /// </summary>
        public bool GetServiceAhus(string designModelId, int? revisionNumber, out List<McServiceAhu> ahus, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcServiceUnit" }, "{\"fncId\":\"SU_AHU\"}", revisionNumber, out ahus, operationResult);
        }

        public bool GetServiceHeatingUnits(string designModelId, int? revisionNumber, out List<McServiceHeatingUnit> units, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcServiceUnit" }, "{\"fncId\":\"SU_HUNIT\"}", revisionNumber, out units, operationResult);
        }

        public bool GetServiceCoolingUnits(string designModelId, int? revisionNumber, out List<McServiceCoolingUnit> units, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcServiceUnit" }, "{\"fncId\":\"SU_CUNIT\"}", revisionNumber, out units, operationResult);
        }

        /// <summary>
        /// Unlike its siblings, this method takes components by ref, yet the callee's out parameter
        /// overwrites it, so any list the caller passes in is replaced.
        /// </summary>
        public bool GetServiceComponents(string designModelId, int? revisionNumber, ref List<McServiceComponent> components, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcServiceUnit" }, "{\"fncId\":\"SU_COM\"}", revisionNumber, out components, operationResult);
        }

        /// <summary>
        /// Fetches the service units hosted by one AHU: ahuId is matched against the "hostUnitId"
        /// field and narrowed to the "SP_ZONE" function id.
        /// </summary>
        public bool GetServiceAreas(string designModelId, string ahuId, int? revisionNumber, out List<McServiceArea> serviceAreas, OperationResult operationResult)
        {
            serviceAreas = new List<McServiceArea>();
            try
            {
                ApiResponse<List<IMC3Entity>> subEntitiesResponse =
                    AsyncHelpers.RunSync(() =>
                        ApiClient.GetSubEntityArrayAsync(designModelId,
                            new List<string> { "mcServiceUnit" },
                            ahuId,
                            "hostUnitId",
                            "{\"fncId\":\"SP_ZONE\"}",
                            revisionNumber)
                    );

                if (CheckApiResponse(subEntitiesResponse, out List<IMC3Entity> subEntities, operationResult) && subEntities != null)
                {
                    // Every returned entity must be an McServiceArea; otherwise Cast throws inside
                    // ToList, the exception is reported, and serviceAreas stays the empty list.
                    serviceAreas = subEntities.Cast<McServiceArea>().ToList();
                    return true;
                }
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        public bool GetRisers(string designModelId, int? revisionNumber, out List<McRiser> risers, OperationResult operationResult)
        {
            // The filter uses an "$in" operator, so units with either of the two listed fncId
            // values are returned in one list.
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcServiceUnit" }, "{\"fncId\":{\"$in\":[\"RT_ROOT\",\"BS_ROOT\"]}}", revisionNumber, out risers, operationResult);
        }

        public bool GetServiceRoutes(string designModelId, int? revisionNumber, out List<McServiceRoute> routes, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcSrvRoute" }, null, revisionNumber, out routes, operationResult);
        }

        /// <summary>
        /// No revision number is passed, unlike GetArcModelIdOfDesignModel. True requires that the
        /// fetch succeeded and returned at least one header, and only the first is used.
        /// </summary>
        public bool GetModelHeader(string designModelId, out McModelHdr header, OperationResult operationResult)
        {
            header = null;

            if (ExecuteGetEntityArray(designModelId, new List<string> { "mcModelHdr" }, null, null, out List<McModelHdr> result, operationResult))
            {
                header = result?.FirstOrDefault();
            }

            return header != null;
        }

        /// <summary>
        /// Upserts one model header entity with a fixed entity id. Success needs only a non-null
        /// upsert response; its counts are not checked.
        /// </summary>
        public bool CreateModelHeader(string designModelId, string user, OperationResult operationResult)
        {
            McModelHdr mhd = new()
            {
                EntityType = "mcModelHdr",
                EntityId = "000001",
            };

            // The false argument and the "Init model header" text go to the SingleUpsertRequest
            // constructor, and a null user is sent as an empty string.
            SingleUpsertRequest body = new("Init model header", false, user ?? string.Empty)
            {
                UpsertedElements = new List<object>() { mhd }
            };

            try
            {
                ApiResponse<SingleUpsertResponse> response = AsyncHelpers.RunSync(() => ApiClient.PostSingleUpsertAsync(designModelId, body));
                if (CheckApiResponse(response, out SingleUpsertResponse sur, operationResult)
                    && sur != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Uploads MEP elements to TORLENIX.
        /// </summary>
        public bool UploadMEPElements(string designModelId, string revisionDescription, bool isPublic, List<IMC3Entity> entities, string user, out EntityUploadInformation uploadInfo, OperationResult operationResult)
        {
            // uploadInfo starts empty and collects UpdatedProductData from each successful batch,
            // so after a failure it holds only the batches that finished before it.
            uploadInfo = new EntityUploadInformation();
            try
            {
                // These types are deleted inside the upload transaction before the new entities
                // are upserted, so existing elements of these types are replaced rather than
                // merged with the upload.
                List<string> deleteTypes = new()
                {
                    "mcVentNetwork",
                    "mcVentSeg",
                    "mcVentFit",
                    "mcVentCom",
                    "mcVentTrm",
                    "mcAHU",
                    "mcClimateBeam",
                    "mcFCU",
                    "mcPipeNetwork",
                    "mcPipeTrm",
                    "mcPipeCom",
                    "mcPipeFit",
                    "mcPipeSeg",
                    "mcPipeMfd",
                    "mcPipeShunt",
                    "mcHCU",
                    "mcDrgeNetwork",
                    "mcDrgeTrm",
                    "mcDrgeCom",
                    "mcDrgeFit",
                    "mcDrgeSeg",
                };

                // StartTransaction returns an empty string on any failure, never null, so this
                // test covers every failed start.
                string transactionId = StartTransaction(designModelId, revisionDescription, isPublic, user, operationResult);
                if (string.IsNullOrEmpty(transactionId))
                {
                    operationResult?.Add(new ResultMessage("Unable to get transaction id for upload", 0, ResultType.Error));
                    return false;
                }
                // Tracks whether an abort has been sent; the finally block reads it so that an
                // aborted transaction is not also ended.
                bool transactionAborted = false;
                try
                {
                    // The delete request runs inside the same transaction as the upserts that
                    // follow, so both take effect together when the transaction is ended.
                    DeleteRequest delBody = new DeleteRequest(deleteTypes);
                    ApiResponse<int> deleteResponse = AsyncHelpers.RunSync(() => ApiClient.PostDeleteAsync(designModelId, transactionId, delBody));
                    if (deleteResponse == null || !deleteResponse.IsSuccessStatusCode)
                    {
                        operationResult?.Add(new ResultMessage("Unable to delete existing elements", 0, ResultType.Error));
                        if (deleteResponse != null)
                        {
                            operationResult?.Add(new ResultMessage(deleteResponse.StatusDescription, deleteResponse.StatusCode, ResultType.Error));
                        }
                        // This return does not abort, so transactionAborted stays false and the
                        // finally block still ends the transaction with no upserts applied.
                        return false;
                    }

                    // Update in batches of 2000.
                    foreach (List<IMC3Entity> batch in entities.Split(2000))
                    {
                        // Each batch yielded by Split is posted as a separate upsert request under
                        // the same transaction id.
                        UpsertRequest updateRequest = new UpsertRequest(batch);
                        var response = AsyncHelpers.RunSync(() => ApiClient.PostUpsertProductsAsync(designModelId, transactionId, updateRequest));
                        if (response != null)
                        {
                            // A batch counts as successful only when the status is a success and
                            // the response carries UpdatedProductData; a success status with no
                            // product data is treated as a failure and aborts.
                            if (response.Data?.UpdatedProductData != null && response.IsSuccessStatusCode)
                            {
                                uploadInfo.UpdatedProductData.AddRange(response.Data.UpdatedProductData);
                            }
                            else
                            {
                                operationResult?.Add(new ResultMessage("Unable to upload elements", 0, ResultType.Error));
                                operationResult?.Add(new ResultMessage(response.StatusDescription, response.StatusCode, ResultType.Error));
                                // The flag is set before the abort call so that, when the return
                                // runs the finally block, EndTransaction is skipped even if the
                                // abort itself fails.
                                transactionAborted = true;
                                AbortTransaction(designModelId, transactionId, out _, operationResult);
                                return false;
                            }
                        }
                        else
                        {
                            operationResult?.Add(new ResultMessage("Unable to upload elements", 0, ResultType.Error));
                            transactionAborted = true;
                            AbortTransaction(designModelId, transactionId, out _, operationResult);
                            return false;
                        }
                    }
                }
                finally
                {
                    // We need to complete the transaction, even if exceptions happen.
                    if (!transactionAborted)
                    {
                        // Runs on normal completion, on the delete-failure return and on
                        // exceptions. The result is ignored and no OperationResult is passed, so
                        // an end failure is not reported.
                        EndTransaction(designModelId, transactionId);
                    }
                }
            }
            catch (Exception e)
            {
                // By this point the inner finally has already ended the transaction, unless an
                // abort was issued.
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
                return false;
            }

            // Reached only after every batch succeeded and the finally block has ended the
            // transaction; the result of that end call does not affect this value.
            return true;
        }

        /// <summary>
        /// Create a new container or get existing one
        /// </summary>
        public bool CreateOrGetContainer(string projectId, string name, out ContainerHeader container, OperationResult operationResult)
        {
            // One POST with the project id and name. On a failed response CheckApiResponse
            // replaces the new ContainerHeader with null.
            container = new ContainerHeader();

            try
            {
                ApiResponse<ContainerHeader> response = AsyncHelpers.RunSync(() => ApiClient.PostCreateContainerAsync(projectId, name));
                return CheckApiResponse(response, out container, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Zips storeys and spaces into one JSON file and posts it as a "mcSpaceContainer"
        /// container. The elapsed time is reported only on success, and container is null after a
        /// failed response.
        /// </summary>
        public bool UploadStoreysAndSpaces(string folderId, List<McBuildingStorey> buildingStoreys, List<McSpace> spaces, out Container container, out double uploadTimeSeconds, OperationResult operationResult)
        {
            container = new Container();
            uploadTimeSeconds = 0;
            try
            {
                // Storeys come first in the serialized array, followed by the spaces; the list is
                // typed as object so both kinds share one JSON array.
                List<object> combinedList = buildingStoreys.Cast<object>().Concat(spaces).ToList();
                byte[] fileBytes = GetZippedJsonFile(combinedList);

                // The stopwatch starts after serialization and zipping, so uploadTimeSeconds
                // measures only the POST request.
                Stopwatch stopwatch = Stopwatch.StartNew();

                ApiResponse<Container> response =
                    AsyncHelpers.RunSync(() => ApiClient.PostContainerAsync(folderId,
                        "mcSpaceContainer",
                        "data",
                        fileBytes,
                        "mcSpace|mcBuildingStorey",
                        "zip"));
                if (CheckApiResponse(response, out container, operationResult))
                {
                    uploadTimeSeconds = stopwatch.Elapsed.TotalSeconds;
                    return true;
                }
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Uploads each structure category in turn. A category whose upload or update fails still
        /// gets an entry, with time 0, and the remaining categories are still uploaded. The method
        /// returns false only when an exception escapes, for example from an unknown data type.
        /// </summary>
        public bool UploadStructures(string folderId, List<McBuildingStorey> buildingStoreys, StructureCollectionResult structures, out Dictionary<string, EntityUploadInformation> uploadInformation, OperationResult operationResult)
        {
            // UploadAndUpdateStructure returns the data type string as its third value, so the
            // dictionary keys are the type names such as "mcWall"; the container is discarded and
            // only the combined time is kept.
            KeyValuePair<string, EntityUploadInformation> UploadStructureEntities(IEnumerable<object> structureEntities, string dataType)
            {
                (_, double uploadTime, string label) = UploadAndUpdateStructure(folderId, structureEntities.ToList(), dataType, buildingStoreys, operationResult);
                return new KeyValuePair<string, EntityUploadInformation>(label, new EntityUploadInformation { UploadTimeSeconds = uploadTime });
            }

            try
            {
                // Windows and doors come from one collection split by runtime type, so items that
                // are neither McUnconnectedWindow nor McUnconnectedDoor are not uploaded. The nine
                // keys are distinct, so ToDictionary cannot hit a duplicate.
                uploadInformation =
                    new KeyValuePair<string, EntityUploadInformation>[]
                    {
                        UploadStructureEntities(structures.Walls, "mcWall"),
                        UploadStructureEntities(structures.WindowsAndDoors.OfType<McUnconnectedWindow>(), "mcWindow"),
                        UploadStructureEntities(structures.WindowsAndDoors.OfType<McUnconnectedDoor>(), "mcDoor"),
                        UploadStructureEntities(structures.Columns, "mcColumn"),
                        UploadStructureEntities(structures.CurtainWalls, "mcCurtainWall"),
                        UploadStructureEntities(structures.Stairs, "mcStair"),
                        UploadStructureEntities(structures.Floors, "mcSlab"),
                        UploadStructureEntities(structures.Ceilings, "mcRoof"),
                        UploadStructureEntities(structures.Beams, "mcBeam"),
                    }.ToDictionary(x => x.Key, x => x.Value);

                return true;
            }
            catch (Exception ex)
            {
                operationResult?.AddResultMessage(ex.Message, 0, ResultType.Error);
            }

            // On exception the caller gets an empty dictionary, and any categories uploaded before
            // the exception are not listed.
            uploadInformation = new();
            return false;
        }

        /// <summary>
        /// Sends the entities as the updated list of one SingleUpsertRequest, with no inserts or
        /// deletes, so no separate transaction calls are needed. updatedCount comes from the
        /// server's Updated count.
        /// </summary>
        public bool UpdateEntities(string designModelId, List<object> updatedEntities, string revisionDescription, bool isPublic, string user, out int updatedCount, OperationResult operationResult)
        {
            updatedCount = 0;
            try
            {
                SingleUpsertRequest body = new SingleUpsertRequest(null, updatedEntities, null, revisionDescription, isPublic, user ?? string.Empty);

                ApiResponse<SingleUpsertResponse> response = AsyncHelpers.RunSync(() => ApiClient.PostSingleUpsertAsync(designModelId, body));
                if (CheckApiResponse(response, out SingleUpsertResponse sur, operationResult))
                {
                    // A successful response whose body is null is already rejected by
                    // CheckApiResponse, so the 0 fallback only covers a null result.
                    updatedCount = sur?.Updated ?? 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Uses the same single-upsert endpoint as UpdateEntities but places the entities in the
        /// deleted slot of the request; deletedElements takes the server's Deleted count.
        /// </summary>
        public bool DeleteMEPElements(string designModelId, List<IMC3Entity> entities, string revisionDescription, bool isPublic, string user, out int deletedElements, OperationResult operationResult)
        {
            deletedElements = 0;
            try
            {
                SingleUpsertRequest body = new SingleUpsertRequest(null, null, entities, revisionDescription, isPublic, user ?? string.Empty);

                ApiResponse<SingleUpsertResponse> response = AsyncHelpers.RunSync(() => ApiClient.PostSingleUpsertAsync(designModelId, body));
                if (CheckApiResponse(response, out SingleUpsertResponse sur, operationResult))
                {
                    deletedElements = sur?.Deleted ?? 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Complete the BSTR upload-process
        /// </summary>
        public bool MarkAsReady(string projectId, string containerId, string rvtFileName, DateTime revitFileSaveTime, EntityTypeSummary entityTypeSummary, OperationResult operationResult = null)
        {
            try
            {
                // The save time is converted by GetTimeStamp into local time with an explicit UTC
                // offset before it is sent along with the entity type summary.
                ApiResponse<bool> response = AsyncHelpers.RunSync(() => ApiClient.PutContainerDoneAsync(projectId, containerId, rvtFileName, GetTimeStamp(revitFileSaveTime), entityTypeSummary));
                if (CheckApiResponse(response, out bool r, operationResult))
                {
                    // Returns the bool the server sent, so a successful request can still return
                    // false when the server reports false.
                    return r;
                }
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Copies the caller's statistics into a request and fixes CommandId to "ARC_XS". The
        /// result is the server's bool, not just the request status.
        /// </summary>
        public bool UploadExportStatistics(Statistics statistics, OperationResult operationResult = null)
        {
            try
            {
                StatisticsRequest requestBody = new StatisticsRequest
                {
                    SubscriptionId = statistics.SubscriptionId,
                    ProjectId = statistics.ProjectId,
                    CommandTotalTimeSeconds = statistics.CommandTotalTimeSeconds,
                    PerformanceData = statistics.PerformanceData,
                    ApplicationName = statistics.ApplicationName,
                    ApplicationVersion = statistics.ApplicationVersion,
                    CommandId = "ARC_XS",
                    ApplicationInformation = statistics.ApplicationInformation
                };

                ApiResponse<bool> response = AsyncHelpers.RunSync(() => ApiClient.PostTrackAsync(requestBody));
                if (CheckApiResponse(response, out bool r, operationResult))
                {
                    return r;
                }
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Sends an error report through the same tracking endpoint as UploadExportStatistics, with
        /// "ARC_XS: " put in front of the description.
        /// </summary>
        public bool UploadErrorStatistics(string subscriptionId, string projectId, string applicationName, string applicationVersion, string errorDescription, OperationResult operationResult)
        {
            // Without both ids nothing is sent and no message is added to operationResult.
            if (subscriptionId == null
                || projectId == null)
            {
                return false;
            }

            try
            {
                StatisticsRequest statistics = new StatisticsRequest
                {
                    SubscriptionId = subscriptionId,
                    ProjectId = projectId,
                    ApplicationName = applicationName,
                    ApplicationVersion = applicationVersion,
                    ErrorDescription = $"ARC_XS: {errorDescription}",
                };

                ApiResponse<bool> response = AsyncHelpers.RunSync(() => ApiClient.PostTrackAsync(statistics));
                if (CheckApiResponse(response, out bool r, operationResult))
                {
                    return r;
                }
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Returns the transaction id, or an empty string on any failure, so callers need to test
        /// only IsNullOrEmpty. That id must be passed to the delete, upsert, update, end, abort and
        /// status calls that follow.
        /// </summary>
        public string StartTransaction(string designModelId, string revisionDescription, bool isPublic, string user, OperationResult operationResult)
        {
            TransactionRequest request = new TransactionRequest(revisionDescription, user ?? string.Empty, isPublic);

            try
            {
                ApiResponse<string> response = AsyncHelpers.RunSync(() => ApiClient.PostTransactionBeginAsync(designModelId, request));

                if (CheckApiResponse(response, out string r, operationResult))
                {
                    // A success status with a null body is already rejected by CheckApiResponse,
                    // so this fallback covers only the generic null case.
                    return r ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }

            return string.Empty;
        }

        /// <summary>
        /// The server's bool payload is discarded; true means only that the request succeeded and
        /// returned a body.
        /// </summary>
        public bool EndTransaction(string designModelId, string transactionId, OperationResult operationResult = null)
        {
            try
            {
                ApiResponse<bool> response = AsyncHelpers.RunSync(() => ApiClient.PostTransactionEndAsync(designModelId, transactionId));
                return CheckApiResponse(response, out bool _, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// UploadMEPElements calls this with a discarded result; success requires a non-null abort
        /// response body.
        /// </summary>
        public bool AbortTransaction(string designModelId, string transactionId, out TransactionAbortResponse result, OperationResult operationResult)
        {
            result = null;
            try
            {
                ApiResponse<TransactionAbortResponse> response = AsyncHelpers.RunSync(() => ApiClient.PostTransactionAbortAsync(designModelId, transactionId));
                return CheckApiResponse(response, out result, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Queries the state of a transaction begun with StartTransaction; status is null on any
        /// failure.
        /// </summary>
        public bool GetTransactionStatus(string designModelId, string transactionId, out TransactionStatusResponse status, OperationResult operationResult)
        {
            status = null;
            try
            {
                ApiResponse<TransactionStatusResponse> response = AsyncHelpers.RunSync(() => ApiClient.GetTransactionStatusAsync(designModelId, transactionId));
                return CheckApiResponse(response, out status, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Update a batch of entities.
        /// </summary>
        public bool UpdateEntities(string designModelId, string transactionId, List<object> entities, out int updatedCount, OperationResult operationResult)
        {
            updatedCount = 0;
            try
            {
                // Unlike the other UpdateEntities overload, this one needs a transaction id from
                // StartTransaction, so its changes apply only once that transaction is ended;
                // updatedCount is the server's integer reply.
                UpdateRequest request = new UpdateRequest(entities);
                ApiResponse<int> response = AsyncHelpers.RunSync(() => ApiClient.PostUpdateAsync(designModelId, transactionId, request));
                return CheckApiResponse(response, out updatedCount, operationResult);
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }
            return false;
        }

        /// <summary>
        /// Download defined ImportID IFC File
        /// </summary>
        public bool DownloadFile(string projectId, string importId, out byte[] importData, OperationResult operationResult)
        {
            importData = null;
            try
            {
                ApiResponse<byte[]> ifcResponse = AsyncHelpers.RunSync(() => ApiClient.GetImportDownloadAsync(projectId, importId));

                // A null byte array in a successful response counts as failure, so true always
                // comes with non-null data.
                if (CheckApiResponse(ifcResponse, out byte[] temp, operationResult)
                    && temp != null)
                {
                    importData = temp;
                    return true;
                }
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }

            return false;
        }

        public bool CreateProject(string subscriptionId, string name, string description, string id, string userId, out ProjectInfo projectInfo, OperationResult operationResult)
        {
            projectInfo = null;
            try
            {
                // The subscription, name, description, id and user id are passed straight to the
                // client; projectInfo is null on failure.
                ApiResponse<ProjectInfo> response = AsyncHelpers.RunSync(() => ApiClient.PostProjectAsync(subscriptionId, name, description, id, userId));
                return CheckApiResponse(response, out projectInfo, operationResult);
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }
            return false;
        }

        public bool GetImportInfo(string projectId, string importId, out ImportInfo importInfo, OperationResult operationResult)
        {
            importInfo = null;
            try
            {
                // Looks up one import by project and import id; importInfo is null on failure.
                ApiResponse<ImportInfo> response = AsyncHelpers.RunSync(() => ApiClient.GetImportInfoAsync(projectId, importId));
                return CheckApiResponse(response, out importInfo, operationResult);
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }
            return false;
        }

        public bool UploadImportFile(string projectId, string fileType, string fileSize, string fileName, byte[] fileData, out ImportInfo importInfo,
            OperationResult operationResult)
        {
            importInfo = null;
            try
            {
                // fileSize is passed as a string exactly as given; the returned ImportInfo
                // describes the new import.
                ApiResponse<ImportInfo> response = AsyncHelpers.RunSync(() => ApiClient.PostImportUploadAsync(projectId, fileType, fileSize, fileName, fileData));
                return CheckApiResponse(response, out importInfo, operationResult);
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }
            return false;
        }

        /// <summary>
        /// Zip TORLENIX known type data and return file bytes
        /// </summary>
        private byte[] GetZippedJsonFile(List<object> objects)
        {
            // Null properties are omitted from the JSON and the output is unindented; the objects
            // are serialized as one array.
            var serialized = JsonConvert.SerializeObject(objects, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            using (MemoryStream outputStream = new())
            {
                // leaveOpen is true so that disposing the archive, which writes the zip directory,
                // leaves outputStream readable for ToArray below.
                using (ZipArchive archive = new(outputStream, ZipArchiveMode.Create, true))
                {
                    // The archive holds a single entry named "content.json" with the serialized
                    // array.
                    ZipArchiveEntry jsonEntry = archive.CreateEntry("content.json");

                    using (var entryStream = jsonEntry.Open())
                    using (var sw = new StreamWriter(entryStream))
                    {
                        sw.Write(serialized);
                    }
                }

                // ToArray runs after the archive's using block has closed, so the bytes include
                // the complete zip structure.
                outputStream.Seek(0, SeekOrigin.Begin);
                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Format local time with timezone info as ISO 8601 string, e.g. 2023-05-11T15:49:00+03:00
        /// </summary>
        private string GetTimeStamp(DateTime localTime)
        {
            // The offset is taken for the given time itself, so a daylight-saving change between
            // that time and now does not affect the result; the DateTime is treated as local time.
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(localTime);
            // The sign is added by hand because the TimeSpan format hh\:mm prints the absolute
            // hours and minutes: an offset of minus five and a half hours gives "-" plus "05:30",
            // which yields "-05:30".
            return string.Format(
                "{0:yyyy-MM-ddTHH:mm:ss}{1}{2:hh\\:mm}",
                localTime,
                (offset < TimeSpan.Zero ? "-" : "+"),
                offset);
        }

        /// <summary>
        /// Uploads MCBSTR structure container and updates it with the building storeys.
        /// </summary>
        /// <param name="folderId">Project ID</param>
        /// <param name="structureObjects">List of McWall, McWindow, McDoor, McColumn,</param>
        /// <param name="dataType">McWall, McWindow, McDoor, McColumn</param>
        private (Container container, double uploadTime, string dataType) UploadAndUpdateStructure(string folderId, List<object> structureObjects, string dataType, List<McBuildingStorey> storeys, OperationResult operationResult)
        {
            // Any data type outside these nine throws before anything is uploaded; the label text
            // itself is not returned.
            string label = dataType switch
            {
                "mcWall" => "walls",
                "mcWindow" => "windows",
                "mcDoor" => "doors",
                "mcColumn" => "columns",
                "mcCurtainWall" => "curtain walls",
                "mcStair" => "stairs",
                "mcSlab" => "floors",
                "mcRoof" => "ceilings",
                "mcBeam" => "beams",
                _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null),
            };

            // If the upload fails, the storey update is skipped and an empty container with zero
            // time is returned; the failure details are already in operationResult.
            if (!UploadStructure(folderId, structureObjects, dataType, out Container uploadContainer, out double uploadTime, operationResult)
                || uploadContainer == null)
            {
                return (new Container(), 0, dataType);
            }

            // The update needs the EntityId of the container created by the upload, so the two
            // calls must run in this order.
            if (!UpdateStructureContainer(folderId, storeys, uploadContainer, out Container container, out double updateTime, operationResult)
                || container == null)
            {
                return (new Container(), 0, dataType);
            }

            // Replaces a null EntityId with an empty string, so callers receive a non-null id.
            if (string.IsNullOrEmpty(container.EntityId))
            {
                container.EntityId = string.Empty;
            }

            // The reported time is the sum of both requests, and each request is timed only around
            // its own network call.
            return (container, uploadTime + updateTime, dataType);
        }

        /// <summary>
        /// User BSTR structures upload
        /// </summary>
        /// <param name="folderId">ProjectId</param>
        /// <param name="structureObjects">List of McWall, McWindow or McDoor</param>
        /// <param name="dataType">McWall, McWindow or McDoor</param>
        /// <returns>Inserted BSTR container</returns>
        private bool UploadStructure(string folderId, List<object> structureObjects, string dataType, out Container container, out double uploadTimeSeconds, OperationResult operationResult)
        {
            container = new Container();
            uploadTimeSeconds = 0;
            try
            {
                // Takes the single AdvancedGeometryDefinition of each StructureEntity, drops nulls
                // and keeps the first definition for each EntityId; for example, three walls that
                // share the profile id "P1" contribute one definition.
                List<object> geometryData = structureObjects.OfType<StructureEntity>().Select(s => s.AdvancedGeometryDefinition)
                    //Filtetr those without Advanced geometry definition
                    .Where(g => g != null)
                    //Get distinct definition (packed profiles can have several entities having the same profile)
                    .GroupBy(g => g.EntityId)
                    .Select(g => g.First())
                    .ToList<object>();

                // Definitions from each entity's AdvancedGeometryDefinitions list are also
                // deduplicated by EntityId, but only among themselves; this grouping does not look
                // at the single definitions added above.
                geometryData.AddRange(structureObjects.OfType<StructureEntity>().SelectMany(s => s.AdvancedGeometryDefinitions ?? new List<AdvancedGeometryDefinition>()).Where(g => g != null).
                    GroupBy(g => g.EntityId).Select(g => g.First()));

                // Entities and geometry definitions go into one JSON array, entities first;
                // objects that are not StructureEntity are still uploaded, they just add no
                // geometry.
                byte[] arrayBuffer = GetZippedJsonFile(Enumerable.ToList<object>(Enumerable.Concat<object>(structureObjects, geometryData)));

                // Timing starts after zipping, so only the POST is measured.
                Stopwatch stopwatch = Stopwatch.StartNew();

                ApiResponse<Container> response =
                                AsyncHelpers.RunSync(() => ApiClient.PostContainerAsync(folderId,
                                    "mcBstrContainer",
                                    "data",
                                    arrayBuffer,
                                    dataType, "zip"));
                // On a failed response CheckApiResponse sets container to null;
                // UploadAndUpdateStructure checks for that.
                if (CheckApiResponse(response, out container, operationResult))
                {
                    uploadTimeSeconds = stopwatch.Elapsed.TotalSeconds;
                    return true;
                }
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }
            return false;
        }

        /// <summary>
        /// Uploaded entities must also be bound to storeys
        /// </summary>
        /// <returns>Target container</returns>
        private bool UpdateStructureContainer(string folderId, List<McBuildingStorey> storeys, Container container, out Container updatedContainer, out double uploadTimeSeconds, OperationResult operationResult)
        {
            // Sends the full storey list in an UpdateContainerRequest for the container created
            // earlier, under the "mcBstrContainer" type.
            updatedContainer = new Container();
            uploadTimeSeconds = 0;
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();

                // container.EntityId comes from the previous upload's response; a null container
                // would throw here, and the exception would be reported as an error.
                ApiResponse<Container> response =
                    AsyncHelpers.RunSync(() => ApiClient.PutUpdateContainerAsync(folderId, "mcBstrContainer",
                                container.EntityId,
                                new UpdateContainerRequest(storeys)));
                if (CheckApiResponse(response, out updatedContainer, operationResult))
                {
                    uploadTimeSeconds = stopwatch.Elapsed.TotalSeconds;
                    return true;
                }
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// The common gate for every response: true only when the response exists, has a success
        /// status and carries non-null Data. result is reset to default first, so every caller's
        /// out value becomes null (or default) on failure.
        /// </summary>
        private bool CheckApiResponse<T>(ApiResponse<T> response, out T result, OperationResult operationResult)
        {
            result = default;
            if (response != null)
            {
                // Both conditions must hold, so a success status with an empty body still counts
                // as a failure.
                if (response.Data != null
                    && response.IsSuccessStatusCode)
                {
                    result = response.Data;
                    return true;
                }

                // Failed responses record their status description and code. A null response adds
                // no message here, so callers that need a message must add their own.
                operationResult?.Add(new ResultMessage(response.StatusDescription, response.StatusCode, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Executes a GET request using the specified API call and returns the result.
        /// </summary>
        /// <typeparam name="T">The type of the result object.</typeparam>
        /// <param name="apiCall">The API call to execute.</param>
        /// <param name="result">The result of the API call.</param>
        /// <param name="operationResult">The operation result to store any error messages.</param>
        /// <returns>True if the API call is successful, false otherwise.</returns>
        private bool ExecuteGet<T>(Func<Task<ApiResponse<T>>> apiCall, out T result, OperationResult operationResult)
        {
            result = default;
            try
            {
                // Runs any supplied async call synchronously and applies the same success rule and
                // error reporting as the explicit methods above.
                ApiResponse<T> response = AsyncHelpers.RunSync(apiCall);
                return CheckApiResponse(response, out result, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }
            return false;
        }

        /// <summary>
        /// Executes a GET request using the specified API call, parameter, and returns the result.
        /// </summary>
        /// <typeparam name="T">The type of the result object.</typeparam>
        /// <param name="apiCall">The API call to execute.</param>
        /// <param name="parameter">The parameter to pass to the API call.</param>
        /// <param name="result">The result of the API call.</param>
        /// <param name="operationResult">The operation result to store any error messages.</param>
        /// <returns>True if the API call is successful, false otherwise.</returns>
        private bool ExecuteGet<T>(Func<string, Task<ApiResponse<T>>> apiCall, string parameter, out T result, OperationResult operationResult)
        {
            result = default;
            try
            {
                // The parameter is bound into a closure, so apiCall runs only inside RunSync.
                ApiResponse<T> response = AsyncHelpers.RunSync(() => apiCall(parameter));
                return CheckApiResponse(response, out result, operationResult);
            }
            catch (Exception e)
            {
                operationResult?.Add(new ResultMessage(e.Message, 0, ResultType.Error));
            }

            return false;
        }

        /// <summary>
        /// Shared fetch behind most typed getters: it requests entities by type list, optional JSON
        /// filter and optional revision, then casts each entity to T. entities stays an empty list
        /// on every failure path, because CheckApiResponse writes only into the local result.
        /// </summary>
        private bool ExecuteGetEntityArray<T>(string designModelId, List<string> entityTypes, string filter, int? revisionNumber, out List<T> entities, OperationResult operationResult)
        {
            entities = new List<T>();
            try
            {
                ApiResponse<List<IMC3Entity>> entityResponse =
                    AsyncHelpers.RunSync(() => ApiClient.GetEntityArrayAsync(designModelId, entityTypes, filter, revisionNumber));

                if (CheckApiResponse(entityResponse, out List<IMC3Entity> result, operationResult) && result != null)
                {
                    // Cast throws InvalidCastException inside ToList if any returned entity is not
                    // a T. The exception is caught below, so entities keeps its empty list and
                    // false is returned.
                    entities = result.Cast<T>().ToList();
                    return true;
                }
            }
            catch (Exception ex)
            {
                operationResult?.Add(new ResultMessage(ex.Message, 0, ResultType.Error));
            }
            return false;
        }
    }
}
