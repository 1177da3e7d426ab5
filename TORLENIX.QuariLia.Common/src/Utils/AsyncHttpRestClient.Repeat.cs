/*
 * Sends one GET request and turns the reply into an object of type T, or raises an exception.
 * ExecuteRequestAsync joins the server URL and the resource, adds a bearer token when one is
 * given, and applies an optional timeout through a cancellation token. Successful bodies are
 * deserialized as JSON, and other status codes raise HttpRespException carrying the code and the
 * body.
 */
using System;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;

namespace TORLENIX.QuariLia.Common.Utils
{
    /// <summary>
    /// Carries the HTTP status and body of a failed reply; StatusCode 0 marks a missing response.
    /// </summary>
    public class HttpRespException : Exception
    {
        public int StatusCode { get; set; }
        public string Content { get; set; } = string.Empty;
    }

    public class AsyncHttpRestClient<T>
    {
        /// <summary>
        /// Static inside a generic class, so each type argument, such as ConfigResponse or
        /// UserResponse, gets its own shared client.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public static async Task<T> ExecuteRequestAsync(string serverUrl, string resource, int timeout, string accessToken = null)
        {
            // Plain concatenation, so the caller supplies the separator, as ConfigManager does
            // with its leading '/'.
            string url = serverUrl + resource;

            CancellationTokenSource cancellationSource = null;
            var cancellationToken = CancellationToken.None;
            // A zero or negative timeout sets no token-based limit. A value of 30000 cancels the
            // send after 30 seconds, which surfaces as a cancellation exception from SendAsync.
            if (timeout > 0)
            {
                cancellationSource = new CancellationTokenSource();
                cancellationSource.CancelAfter(timeout);
                cancellationToken = cancellationSource.Token;
            }
            
            using (cancellationSource)
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Bearer",
                        accessToken
                        );
                }

                using (var response = await Client.SendAsync(requestMessage, cancellationToken))
                {
                    if (response != null)
                    {
                        // The body is read before the status check, so error replies can carry it
                        // in the exception.
                        var respString = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            return JsonConvert.DeserializeObject<T>(respString);
                        }
                        else
                        {
                            throw new HttpRespException
                            {
                                StatusCode = (int)response.StatusCode,
                                Content = respString
                            };
                        }
                    }
                    else // response is null
                    {
                        throw new HttpRespException
                        {
                            StatusCode = 0,
                            Content = string.Empty
                        };
                    }
                }
            }
        }
    }
}
