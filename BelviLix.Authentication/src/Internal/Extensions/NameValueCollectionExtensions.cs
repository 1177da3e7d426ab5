/*
 * Rebuilds a URL query string from a name-value collection, escaping every key and value with
 * Uri.EscapeDataString.
 */
using System;
using System.Collections.Specialized;
using System.Text;

namespace BelviLix.Authentication.Internal.Extensions
{
    /// <summary>
    /// Converts a name-value collection into a query string
    /// </summary>
    internal static class NameValueCollectionExtensions
    {
        public static string ToQueryString(this NameValueCollection nvc)
        {
            // A null collection gives an empty string, the same result as a collection with no
            // usable keys.
            if (nvc == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            foreach (string key in nvc.Keys)
            {
                // A null or blank key is skipped together with all of its values.
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                string[]? values = nvc.GetValues(key);

                if (values != null)
                {
                    // Each value becomes its own pair, and only the first pair starts with '?'.
                    // For example, a=[1,2] and b=[x] give "?a=1&a=2&b=x".
                    foreach (string value in values)
                    {
                        sb.Append(sb.Length == 0 ? "?" : "&");
                        sb.AppendFormat("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(value));
                    }
                }
            }

            return sb.ToString();
        }
    }
}
