/*
 * Loads an embedded text resource from this assembly by file name, returning an empty string when
 * no resource matches.
 */
using System.IO;
using System.Reflection;

namespace BelviLix.Authentication.Internal.Utils
{
    internal static class ResourceUtils
    {
        public static string ReadEmbeddedResource(string resName)
        {
            Assembly assembly = typeof(ResourceUtils).Assembly;
            // For example "login_ready.html" becomes "<assembly name>.Resources.login_ready.html".
            string resourceName = $"{assembly.GetName().Name}.Resources.{resName}";
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return string.Empty;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
