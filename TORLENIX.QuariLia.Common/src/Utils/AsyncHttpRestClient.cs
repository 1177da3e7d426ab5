/*
 * Sends one GET request to a base address plus a resource path, with an optional Bearer token and
 * timeout, and turns a successful JSON body into T. A non-success status becomes an
 * HttpRespException that carries the status code and the body. Callers therefore get either a
 * parsed object, which may be null, or an exception.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TORLENIX.QuariLia.Common.Utils
{
    public class AsyncHttpRestClient<T>
    {

        /// <summary>
        /// Because the field is static in a generic class, one HttpClient exists for each type
        /// argument and is reused by every call with that type.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public static async Task<T> ExecuteRequestAsync(string serverUrl, string resource, int timeout, string accessToken =  null)
        {
            var url = serverUrl + resource;

            CancellationToken token = CancellationToken.None;
            CancellationTokenSource timeoutToken = null;
            // A timeout of zero or less passes no token; a positive value cancels the send after
            // that many milliseconds, and the cancellation reaches the caller as an exception.
            if (timeout > 0)
            {
                timeoutToken = new CancellationTokenSource();
                timeoutToken.CancelAfter(timeout);
                token = timeoutToken.Token;
            }

            using (timeoutToken)
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    requestMessage.Headers.Authorization =
                        new AuthenticationHeaderValue("Bearer", accessToken);
                }
                using (var response = await Client.SendAsync(requestMessage, token))
                {
                    if (response != null)
                    {
                        // The body is read before the status check so that an error response can
                        // carry its text.
                        var jsonString = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            return JsonConvert.DeserializeObject<T>(jsonString);
                        }
                        else
                        {
                            var error = new HttpRespException
                            {
                                StatusCode = (int)response.StatusCode,
                                Content = jsonString
                            };
                            throw error;
                        }
                    }
                    throw new HttpRespException
                    {
                        StatusCode = 0,
                        Content = string.Empty,
                    };
                }
            }
        }
        public AsyncHttpRestClient() { }

    }
}
