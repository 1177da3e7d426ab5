/*
 * Holds the IPv4 loopback address as a shared string.
 */
namespace BelviLix.Authentication.Internal.Utils
{
    internal class HttpUtils
    {

        #region Properties 

        public static string Localhost { get; } = "127.0.0.1";

        #endregion
    }
}
