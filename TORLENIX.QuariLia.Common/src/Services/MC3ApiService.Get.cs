/*
 * The reads of MC3ApiService that the rest of the class and the connector call: the signed-in
 * user, subscriptions and accounts, projects and teams, and the switchboards, service areas and
 * cable trays of a design model. The MC3 and ProjectOnline variants go to their own client; the
 * others go to the client of the current project source.
 */
using System.Collections.Generic;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.ApiClient.Model.ProjectOnline;
using TORLENIX.QuariLia.Common.Utils;

namespace TORLENIX.QuariLia.Common.Services
{
    public partial class MC3ApiService
    {
        public bool GetMC3User(out User user, OperationResult operationResult)
        {
            return ExecuteGet(_mc3Client.GetUserAsync, out user, operationResult);
        }

        public bool GetPOLUser(out User user, OperationResult operationResult)
        {
            return ExecuteGet(_polClient.GetUserAsync, out user, operationResult);
        }

        public bool GetSubscriptions(out List<Subscription> subscriptions, OperationResult operationResult)
        {
            return ExecuteGet(ApiClient.GetSubscriptionsAsync, out subscriptions, operationResult);
        }

        public bool GetAccounts(out List<Account> accounts, OperationResult operationResult)
        {
            return ExecuteGet(_polClient.GetAccountsAsync, out accounts, operationResult);
        }

        public bool GetMC3Projects(out List<ProjectInfo> projects, OperationResult operationResult)
        {
            return ExecuteGet(() => _mc3Client.GetProjectsAsync(null), out projects, operationResult);
        }

        public bool GetPOLProjects(string email, out List<ProjectInfo> projects, OperationResult operationResult)
        {
            return ExecuteGet(_polClient.GetProjectsAsync, email, out projects, operationResult);
        }

        public bool GetTeams(string projectId, out List<TeamInfo> teams, OperationResult operationResult)
        {
            return ExecuteGet(ApiClient.GetTeamsAsync, projectId, out teams, operationResult);
        }

        public bool GetServiceSwitchboards(string designModelId, int? revisionNumber, out List<McServiceSwitchboard> switchboards, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcServiceUnit" }, "{\"fncId\":\"SU_SWB\"}", revisionNumber, out switchboards, operationResult);
        }

        /// <summary>
        /// All service areas of the design model, whatever unit hosts them.
        /// </summary>
        public bool GetServiceAreas(string designModelId, int? revisionNumber, out List<McServiceArea> serviceAreas, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcServiceUnit" }, "{\"fncId\":\"SP_ZONE\"}", revisionNumber, out serviceAreas, operationResult);
        }

        public bool GetCableTraySeries(string designModelId, int? revisionNumber, out List<McCableTraySeries> series, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcCableTraySeries" }, null, revisionNumber, out series, operationResult);
        }

        public bool GetCableTraySegments(string designModelId, int? revisionNumber, out List<McCableTraySegment> segments, OperationResult operationResult)
        {
            return ExecuteGetEntityArray(designModelId, new List<string> { "mcCableTraySeg" }, null, revisionNumber, out segments, operationResult);
        }
    }
}
