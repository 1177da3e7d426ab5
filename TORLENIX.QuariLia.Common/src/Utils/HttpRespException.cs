/*
 * Carries an HTTP status code and response body; status zero means no response was returned.
 */
using System;
using System.Net.Http;

namespace TORLENIX.QuariLia.Common.Utils
{
    public class HttpRespException : Exception
    {
        public int StatusCode { get; set; }
        public string Content { get; set; } = string.Empty;
    }
}
