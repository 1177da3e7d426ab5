/*
 * Writes a string to an HTTP listener response as UTF-8 and then closes the output stream. Write
 * failures are logged, not thrown.
 */
using System;
using System.Net;
using BelviLix.Authentication.Internal.Services;
using BelviLix.Authentication.Internal.Utils;

namespace BelviLix.Authentication.Internal.Extensions
{
    internal static class HttpListenerResponseExtensions
    {
        public static async System.Threading.Tasks.Task WriteAsync(this HttpListenerResponse resp, string str)
        {
            Log.Verbose("HttpListenerResponseExtensions.WriteAsync()");

            var buffer = System.Text.Encoding.UTF8.GetBytes(str);
            var len = buffer.Length;

            Log.Debug<LoopbackHttpListener>($"Data length to write: {len}");

            // The length must be set before the first write, and it counts bytes, not characters:
            // "é" is one character but two UTF-8 bytes, so len is 2.
            resp.ContentLength64 = len;

            try
            {
                var output = resp.OutputStream;
                await output.WriteAsync(buffer, 0, buffer.Length);
                output.Close();
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so callers cannot tell that the write failed.
                Log.Error(typeof(HttpListenerResponseExtensions), ex);
            }
        }
    }
}
