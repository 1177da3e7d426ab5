/*
 * Reads the whole body of an incoming loopback HTTP request as text, decoding it with the
 * request's declared content encoding. Before reading, it logs the content type, when present, and
 * the length at debug level.
 */
using System.IO;
using System.Net;
using BelviLix.Authentication.Internal.Utils;

namespace BelviLix.Authentication.Internal.Extensions
{
    internal static class HttpListenerRequestExtensions
    {
        /// <summary>
        /// Reads the body of the request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static string GetRequestData(this HttpListenerRequest request)
        {
            // A request without a body returns an empty string, and its stream is never opened.
            if (!request.HasEntityBody)
            {
                Log.Warning<HttpListenerRequest>("(Ext): No client data was sent with the request.");
                return string.Empty;
            }

            var ctrlStream = request.InputStream;
            var encoding = request.ContentEncoding;
            var reader = new StreamReader(ctrlStream, encoding);

            if (request.ContentType != null)
            {
                Log.Debug<HttpListenerRequest>($"(Ext): Client data content type {request.ContentType}");
            }

            Log.Debug<HttpListenerRequest>($"(Ext): Client data content length {request.ContentLength64}");

            string s = reader.ReadToEnd();

            // Both the input stream and the reader are closed after the full read, so the body
            // cannot be read a second time.
            ctrlStream.Close();
            reader.Close();

            return s;
        }
    }
}
