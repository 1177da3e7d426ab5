/*
 * REST client of the MC3 API. The flag picks the service: true the MC3 (Early) API under
 * {apiUrl}/mc3/, false the ProjectOnline API under {apiUrl}/pol/. Every call sends the bearer
 * token, writes and reads camelCase JSON with nulls left out, and returns an ApiResponse with the
 * status; entity lists come back as their concrete classes (McEntityConverter) and service objects
 * go through McServiceObjectConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.MEP;
using TORLENIX.QuariLia.ApiClient.Model.ProjectOnline;
using TORLENIX.QuariLia.ApiClient.Model.Statistics;
using TORLENIX.QuariLia.ApiClient.Serialization;

namespace TORLENIX.QuariLia.ApiClient.Client
{
    public class MC3ApiClient
    {
        /// <summary>
        /// One HttpClient is shared by all client instances. The token is set on each request
        /// message rather than on this shared client, so instances with different tokens do not
        /// affect each other.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Used both to write request bodies and to read responses. Json.NET takes the first
        /// converter whose CanConvert accepts a type, so McServiceObjectConverter is consulted
        /// before McEntityConverter.
        /// </summary>
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new McServiceObjectConverter(), new McEntityConverter() }
        };

        private readonly string _baseUrl;
        private readonly string _accessToken;

        public MC3ApiClient(string apiUrl, string accessToken, bool flag)
        {
            // Every trailing slash is trimmed before the service segment is added, so an apiUrl
            // ending in "//" still yields a single "/mc3/" or "/pol/". A null apiUrl gives just
            // "/mc3/" or "/pol/".
            _baseUrl = (apiUrl ?? string.Empty).TrimEnd('/') + (flag ? "/mc3/" : "/pol/");
            _accessToken = accessToken;
        }

        public Task<ApiResponse<User>> GetUserAsync()
            => SendAsync<User>(HttpMethod.Get, "user");

        public Task<ApiResponse<List<Subscription>>> GetSubscriptionsAsync()
            => SendAsync<List<Subscription>>(HttpMethod.Get, "subscriptions");

        public Task<ApiResponse<List<Account>>> GetAccountsAsync()
            => SendAsync<List<Account>>(HttpMethod.Get, "accounts");

        /// <summary>
        /// Passes a null email, which Query drops, so the request goes to "projects" with no query
        /// string.
        /// </summary>
        public Task<ApiResponse<List<ProjectInfo>>> GetProjectsAsync()
            => GetProjectsAsync(null);

        public Task<ApiResponse<List<ProjectInfo>>> GetProjectsAsync(string email)
            => SendAsync<List<ProjectInfo>>(HttpMethod.Get, "projects" + Query(("email", email)));

        /// <summary>
        /// The anonymous object is written with camelCase names, and null members are left out;
        /// with id null, for example, the body has no id key.
        /// </summary>
        public Task<ApiResponse<ProjectInfo>> PostProjectAsync(string subscriptionId, string name, string description, string id, string userId)
            => SendAsync<ProjectInfo>(HttpMethod.Post, $"subscriptions/{Escape(subscriptionId)}/projects", Json(new { name, description, id, userId }));

        public Task<ApiResponse<List<TeamInfo>>> GetTeamsAsync(string projectId)
            => SendAsync<List<TeamInfo>>(HttpMethod.Get, $"projects/{Escape(projectId)}/teams");

        public Task<ApiResponse<TeamInfo>> PostTeamAsync(string subscriptionId, string disciplineId, string name, string description, string user)
            => SendAsync<TeamInfo>(HttpMethod.Post, $"subscriptions/{Escape(subscriptionId)}/teams", Json(new { disciplineId, name, description, user }));

        public Task<ApiResponse<DesignModel>> PostDesignModelAsync(string projectId, string teamId, string name, string description, string user)
            => SendAsync<DesignModel>(HttpMethod.Post, $"projects/{Escape(projectId)}/designmodels", Json(new { teamId, name, description, user }));

        public Task<ApiResponse<List<DesignModelInfo>>> GetDesignModelsAsync(string projectId, string teamId, string dcId)
            => SendAsync<List<DesignModelInfo>>(HttpMethod.Get, $"projects/{Escape(projectId)}/designmodels" + Query(("teamId", teamId), ("dcId", dcId)));

        /// <summary>
        /// bool.ToString gives "True" or "False", so it is lowercased to "true" or "false". A null
        /// userNames leaves the parameter out.
        /// </summary>
        public Task<ApiResponse<List<Revision>>> GetRevisionsAsync(string designModelId, bool? userNames)
            => SendAsync<List<Revision>>(HttpMethod.Get, $"designmodels/{Escape(designModelId)}/revisions" + Query(("userNames", userNames?.ToString().ToLowerInvariant())));

        public Task<ApiResponse<List<string>>> GetEntityClassesAsync(string designModelId, int? revision)
            => SendAsync<List<string>>(HttpMethod.Get, $"designmodels/{Escape(designModelId)}/entityclasses" + Query(("revision", revision?.ToString())));

        /// <summary>
        /// Types joins the list with commas and Query then escapes the value, so
        /// ["mcWall","mcSlab"] becomes types=mcWall%2CmcSlab. The array is deserialized as
        /// List&lt;IMC3Entity&gt;, which needs the registered converters to pick concrete classes.
        /// </summary>
        public Task<ApiResponse<List<IMC3Entity>>> GetEntityArrayAsync(string designModelId, List<string> entityTypes, string filter, int? revision)
            => SendAsync<List<IMC3Entity>>(HttpMethod.Get, $"designmodels/{Escape(designModelId)}/entities"
                + Query(("types", Types(entityTypes)), ("filter", filter), ("revision", revision?.ToString())));

        public Task<ApiResponse<List<IMC3Entity>>> GetSubEntityArrayAsync(string designModelId, List<string> entityTypes, string hostId, string hostField, string filter, int? revision)
            => SendAsync<List<IMC3Entity>>(HttpMethod.Get, $"designmodels/{Escape(designModelId)}/entities/{Escape(hostId)}/sub"
                + Query(("types", Types(entityTypes)), ("hostField", hostField), ("filter", filter), ("revision", revision?.ToString())));

        public Task<ApiResponse<SingleUpsertResponse>> PostSingleUpsertAsync(string designModelId, SingleUpsertRequest request)
            => SendAsync<SingleUpsertResponse>(HttpMethod.Post, $"designmodels/{Escape(designModelId)}/upsert", Json(request));

        /// <summary>
        /// byte[] makes SendAsync return the raw body without parsing JSON. Each path part is
        /// escaped on its own, so a name containing "/" stays one segment as %2F.
        /// </summary>
        public Task<ApiResponse<byte[]>> GetAttachmentAsync(string designModelId, string entityType, string entityId, string name, int? revision)
            => SendAsync<byte[]>(HttpMethod.Get, $"designmodels/{Escape(designModelId)}/attachments/{Escape(entityType)}/{Escape(entityId)}/{Escape(name)}" + Query(("revision", revision?.ToString())));

        /// <summary>
        /// The string result still goes through JsonConvert, so a body of "\"abc\"" gives abc.
        /// </summary>
        public Task<ApiResponse<string>> PostTransactionBeginAsync(string designModelId, TransactionRequest request)
            => SendAsync<string>(HttpMethod.Post, $"designmodels/{Escape(designModelId)}/transactions", Json(request));

        /// <summary>
        /// No content is sent; only the path names the transaction to end.
        /// </summary>
        public Task<ApiResponse<bool>> PostTransactionEndAsync(string designModelId, string transactionId)
            => SendAsync<bool>(HttpMethod.Post, $"designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}/end");

        public Task<ApiResponse<TransactionAbortResponse>> PostTransactionAbortAsync(string designModelId, string transactionId)
            => SendAsync<TransactionAbortResponse>(HttpMethod.Post, $"designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}/abort");

        public Task<ApiResponse<TransactionStatusResponse>> GetTransactionStatusAsync(string designModelId, string transactionId)
            => SendAsync<TransactionStatusResponse>(HttpMethod.Get, $"designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}");

        public Task<ApiResponse<int>> PostDeleteAsync(string designModelId, string transactionId, DeleteRequest request)
            => SendAsync<int>(HttpMethod.Post, $"designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}/delete", Json(request));

        public Task<ApiResponse<int>> PostUpdateAsync(string designModelId, string transactionId, UpdateRequest request)
            => SendAsync<int>(HttpMethod.Post, $"designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}/update", Json(request));

        public Task<ApiResponse<UpsertProductsResponse>> PostUpsertProductsAsync(string designModelId, string transactionId, UpsertRequest request)
            => SendAsync<UpsertProductsResponse>(HttpMethod.Post, $"designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}/products", Json(request));

        public Task<ApiResponse<ContainerHeader>> PostCreateContainerAsync(string projectId, string name)
            => SendAsync<ContainerHeader>(HttpMethod.Post, $"projects/{Escape(projectId)}/containers", Json(new { name }));

        /// <summary>
        /// A null data becomes an empty array. The single file part is named fieldName with the
        /// file name fieldName + "." + format; for example, "geo" and "json" give geo.json. The
        /// multipart content is disposed with the request in SendAsync.
        /// </summary>
        public Task<ApiResponse<Container>> PostContainerAsync(string folderId, string containerType, string fieldName, byte[] data, string dataType, string format)
        {
            var content = new MultipartFormDataContent();
            var file = new ByteArrayContent(data ?? Array.Empty<byte>());
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(file, fieldName, fieldName + "." + format);
            return SendAsync<Container>(HttpMethod.Post, $"folders/{Escape(folderId)}/containers/{Escape(containerType)}"
                + Query(("fieldName", fieldName), ("dataType", dataType), ("format", format)), content);
        }

        public Task<ApiResponse<Container>> PutUpdateContainerAsync(string folderId, string containerType, string containerId, UpdateContainerRequest request)
            => SendAsync<Container>(HttpMethod.Put, $"folders/{Escape(folderId)}/containers/{Escape(containerType)}/{Escape(containerId)}", Json(request));

        public Task<ApiResponse<bool>> PutContainerDoneAsync(string projectId, string containerId, string rvtFileName, string timestamp, EntityTypeSummary summary)
            => SendAsync<bool>(HttpMethod.Put, $"projects/{Escape(projectId)}/containers/{Escape(containerId)}/done", Json(new { rvtFileName, timestamp, summary }));

        public Task<ApiResponse<bool>> PostTrackAsync(StatisticsRequest request)
            => SendAsync<bool>(HttpMethod.Post, "statistics/track", Json(request));

        /// <summary>
        /// Sends the bytes as the raw octet-stream body, not as multipart form data, while the file
        /// metadata travels in the query string.
        /// </summary>
        public Task<ApiResponse<ImportInfo>> PostImportUploadAsync(string projectId, string fileType, string fileSize, string fileName, byte[] data)
        {
            var content = new ByteArrayContent(data ?? Array.Empty<byte>());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return SendAsync<ImportInfo>(HttpMethod.Post, $"projects/{Escape(projectId)}/imports"
                + Query(("fileType", fileType), ("fileSize", fileSize), ("fileName", fileName)), content);
        }

        public Task<ApiResponse<ImportInfo>> GetImportInfoAsync(string projectId, string importId)
            => SendAsync<ImportInfo>(HttpMethod.Get, $"projects/{Escape(projectId)}/imports/{Escape(importId)}");

        public Task<ApiResponse<byte[]>> GetImportDownloadAsync(string projectId, string importId)
            => SendAsync<byte[]>(HttpMethod.Get, $"projects/{Escape(projectId)}/imports/{Escape(importId)}/download");

        /// <summary>
        /// Builds the request, sends it, and wraps the status in an ApiResponse. Non-success
        /// statuses are returned rather than thrown. Transport failures from HttpClient.SendAsync
        /// still propagate to the caller.
        /// </summary>
        private async Task<ApiResponse<T>> SendAsync<T>(HttpMethod method, string path, HttpContent content = null)
        {
            // The using disposes the request, and with it any content passed in, once the response
            // has been handled.
            using var request = new HttpRequestMessage(method, _baseUrl + path) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            // ConfigureAwait(false) keeps the rest of the method from resuming on the caller's
            // synchronization context.
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);

            var result = new ApiResponse<T>
            {
                IsSuccessStatusCode = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                StatusDescription = response.ReasonPhrase
            };

            // On failure, Data stays default(T). The body replaces the reason phrase only when it
            // holds non-whitespace text, so an empty error body keeps the reason phrase.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    result.StatusDescription = error;
                }
                return result;
            }

            if (typeof(T) == typeof(byte[]))
            {
                // The cast goes through object because byte[] cannot be converted to an open T
                // directly; the check above ensures T is byte[].
                result.Data = (T)(object)await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            else
            {
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The same settings as the request bodies are used here, so camelCase names map
                // back and the converters pick concrete classes.
                result.Data = JsonConvert.DeserializeObject<T>(json, SerializerSettings);
            }
            return result;
        }

        private static StringContent Json(object body)
        {
            // Writes the body with the shared settings, giving camelCase keys with nulls dropped,
            // as UTF-8 application/json.
            return new StringContent(JsonConvert.SerializeObject(body, SerializerSettings), Encoding.UTF8, "application/json");
        }

        private static string Escape(string value)
        {
            // Null becomes an empty string, so a null id yields an empty path segment, as in
            // "projects//teams".
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        private static string Types(List<string> entityTypes)
        {
            // Returns null for a null or empty list, which makes Query leave the types parameter
            // out.
            return entityTypes == null || entityTypes.Count == 0 ? null : string.Join(",", entityTypes);
        }

        private static string Query(params (string Name, string Value)[] parameters)
        {
            // Pairs with a null or empty value are skipped, and only values are escaped, not
            // names. For example, ("teamId","t 1") with ("dcId",null) gives "?teamId=t%201". When
            // every value is empty, the result is "" with no "?".
            var parts = parameters.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value)).ToList();
            return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
        }
    }
}
