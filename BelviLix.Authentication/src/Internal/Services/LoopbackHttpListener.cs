/*
 * Serves a one-shot local HTTP endpoint for a browser redirect. The constructor starts listening
 * on localhost at the given port and path. WaitForCallbackAsync races the first request against a
 * timeout, and ResponseAsync later writes HTML back on that same request. The accepted context is
 * kept in _ctx between those two calls, so ResponseAsync does nothing until a request has arrived.
 * A GET callback yields its query string and a form POST yields its body; other requests yield an
 * empty string with an error status. Dispose closes the listener and warns if no response was
 * written.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BelviLix.Authentication.Internal.Extensions;
using BelviLix.Authentication.Internal.Interfaces;
using BelviLix.Authentication.Internal.Utils;

namespace BelviLix.Authentication.Internal.Services
{
    /// <summary>
    /// Listens for a single request
    /// </summary>
    internal class LoopbackHttpListener : IRespondent, IDisposable
    {
        private readonly HttpListener _listener;
        /// <summary>
        /// Context of the one accepted request, set by HandleIncomingConnection and read later by
        /// ResponseAsync to answer it.
        /// </summary>
        private HttpListenerContext? _ctx;
        private readonly int _timeoutSecs;

        public LoopbackHttpListener(int port, string? path = null, int timeoutSecs = 60)
        {
            Log.Verbose<LoopbackHttpListener>("Ctor(int, string)");

            _timeoutSecs = timeoutSecs;
            ResponseSent = false;

            path ??= string.Empty;
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            string listenerAddr = $"http://{HttpUtils.Localhost}:{port}/{path}";
            _listener = new HttpListener();
            _listener.Prefixes.Add(listenerAddr);
            // The listener starts here, so the port is bound as soon as the object exists, and
            // this call throws if the port cannot be bound.
            _listener.Start();

            Log.Debug<LoopbackHttpListener>($"Listener created for {listenerAddr}");
        }

        /// <summary>
        /// Set at the start of SetResponseAsync, so it is true even when writing the response then
        /// failed.
        /// </summary>
        public bool ResponseSent { get; private set; }

        /// <summary>
        /// Waits for callback(response)
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<string?> WaitForCallbackAsync(CancellationToken cancellationToken)
        {
            Log.Verbose<LoopbackHttpListener>("WaitForCallbackAsync()");

            var httpTask = HandleIncomingConnection();
            // If the timeout or the cancellation comes first, the delay task wins. Task.WhenAny
            // does not throw for a cancelled task, so both cases return an empty string. The
            // accept task is not stopped and may still set _ctx later.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(_timeoutSecs), cancellationToken);

            var firstTaskResult = await Task.WhenAny(httpTask, timeoutTask);
            if (firstTaskResult == httpTask)
            {
                // httpTask has finished at this point, so Result does not block. If the task
                // faulted, Result rethrows the error wrapped in an AggregateException.
                Log.Debug<LoopbackHttpListener>($"Callback result: {httpTask.Result ?? "N/A"}");
                return httpTask.Result;
            }

            Log.Warning<LoopbackHttpListener>("Returns an empty result");
            return string.Empty;
        }

        public async Task ResponseAsync(string content)
        {
            Log.Verbose<LoopbackHttpListener>("ResponseAsync()");

            if (_ctx == null)
            {
                Log.Warning<LoopbackHttpListener>("Response context is null, exit");
                return;
            }

            // After Dispose the listener no longer listens, so a late response is dropped with
            // only an error log.
            if (!_listener.IsListening)
            {
                Log.Error<LoopbackHttpListener>("Listener not listening (anymore?), exit");
                return;
            }

            await SetResponseAsync(_ctx, content);
        }

        #region IDisposable Members

        public virtual void Dispose()
        {
            if (!ResponseSent)
            {
                Log.Warning<LoopbackHttpListener>("Disposing but response not sent!");
            }

            Log.Debug<LoopbackHttpListener>("Closing listener");
            _listener.Close();
        }

        #endregion

        /// <summary>
        /// Handles incoming connection(s)
        /// </summary>
        /// <returns></returns>
        private async Task<string?> HandleIncomingConnection()
        {
            Log.Verbose<LoopbackHttpListener>("HandleIncomingConnection()");

            // Waits for the first request to any URL under the prefix. Only this one request is
            // handled per WaitForCallbackAsync call.
            _ctx = await _listener.GetContextAsync();
            string content = string.Empty;

            if (_ctx == null)
            {
                Log.Error<LoopbackHttpListener>("Returned HttpListenerContext was null");
                return string.Empty;
            }

            if (_ctx.Request?.HttpMethod == "GET")
            {
                Log.Debug<LoopbackHttpListener>("GET request");
                // The parsed query is serialised again. For example, /cb?code=ab&state=x yields
                // "?code=ab&state=x", keeping the leading question mark.
                content = _ctx.Request.QueryString.ToQueryString();
                _ctx.Response.StatusCode = (int) HttpStatusCode.OK;
            }
            else if (_ctx.Request?.HttpMethod == "POST")
            {
                Log.Debug<LoopbackHttpListener>("POST request");
                // The comparison is exact. A content type with a parameter, such as
                // "application/x-www-form-urlencoded; charset=UTF-8", is rejected with 415 and an
                // empty result.
                if (!string.Equals(
                    _ctx.Request.ContentType,
                    @"application/x-www-form-urlencoded",
                    StringComparison.OrdinalIgnoreCase)
                )
                {
                    Log.Warning<LoopbackHttpListener>("Invalid content type");
                    _ctx.Response.StatusCode = (int) HttpStatusCode.UnsupportedMediaType;
                }
                else
                {
                    content = _ctx.Request.GetRequestData();
                    _ctx.Response.StatusCode = (int) HttpStatusCode.OK;
                }
            }
            else
            {
                string method = _ctx.Request?.HttpMethod ?? "null";
                Log.Warning<LoopbackHttpListener>($"Invalid HTTP method: \"{method}\"");
                // Any other method, or a missing request, gets 405 and an empty result.
                _ctx.Response.StatusCode = (int) HttpStatusCode.MethodNotAllowed;
            }

            Log.Verbose<LoopbackHttpListener>($"Request data: \"{content}\"");

            // Only the status code has been set so far. The body is written and the response
            // closed later, through ResponseAsync.
            return content;
        }

        /// <summary>
        /// Writes content to the request stream
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="htmlContent"></param>
        /// <returns></returns>
        private async Task SetResponseAsync(HttpListenerContext ctx, string htmlContent)
        {
            Log.Verbose<LoopbackHttpListener>("SetResponceAsync()");
            ResponseSent = true;

            try
            {
                ctx.Response.ContentType = "text/html";
                ctx.Response.ContentEncoding = System.Text.Encoding.UTF8;

                if (string.IsNullOrWhiteSpace(htmlContent))
                {
                    // Empty content is logged but still written, giving a zero-length body.
                    Log.Error<LoopbackHttpListener>("HTML content is EMPTY!");
                }

                await ctx.Response.WriteAsync(htmlContent);
                ctx.Response.Close();

                Log.Debug<LoopbackHttpListener>("Response written");
            }
            catch (Exception ex)
            {
                Log.Error<LoopbackHttpListener>(ex);

                // If writing the page fails, a short 400 page is written to the same response
                // instead.
                ctx.Response.StatusCode = (int) HttpStatusCode.BadRequest;
                ctx.Response.ContentType = "text/html";
                await ctx.Response.WriteAsync("<h1>Invalid request.</h1>");
                ctx.Response.Close();
            }
        }
    }
}
