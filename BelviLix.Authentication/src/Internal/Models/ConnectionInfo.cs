using System.Net;
using BelviLix.Authentication.Internal.Utils;

namespace BelviLix.Authentication.Internal.Models
{
    /// <summary>
    /// Connection details, port is required for the callback listener
    /// </summary>
    internal struct ConnectionInfo
    {
        /// <summary>
        /// Creates new connection info
        /// </summary>
        /// <param name="port">Port to use, a free port is searched when not provided</param>
        /// <param name="path">Callback path, this can be excluded</param>
        /// <param name="timeoutSecs">Callback timeout in seconds</param>
        public ConnectionInfo(int? port, string? path = null, int timeoutSecs = 60)
        {
            Log.Verbose<ConnectionInfo>("Ctor(int?, string, int)");

            Port = port;
            Path = path;
            TimeOutSecs = timeoutSecs;

            // The port is probed now, but it is released right after probing, so another process
            // may take it before the callback listener binds.
            if (!Port.HasValue)
            {
                Log.Debug<ConnectionInfo>("Port not provided");
                
                int free;
                if (TryGetFreePort(out free))
                {
                    Log.Debug<ConnectionInfo>($"Got free port: {free}");
                    Port = free;
                }
                else
                {
                    Log.Error<ConnectionInfo>("Failed to get a free port");
                }
            }
        }

        /// <summary>
        /// Port to use, null when no free port was found
        /// </summary>
        public int? Port { get; }
        /// <summary>
        /// Callback timeout in seconds
        /// </summary>
        public int TimeOutSecs { get; }
        /// <summary>
        /// Callback path
        /// </summary>
        public string? Path { get; }

        /// <summary>
        /// Tries to bind a new free port
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private static bool TryGetFreePort(out int port)
        {
            Log.Verbose<ConnectionInfo>("TryGetFreePort()");

            // The search starts at the start of the dynamic/private port range defined by IANA.
            const int sPort = 49152;
            const int ePortRange = 65535;

            port = sPort;

            // The comparison is strict, so 65535 itself is never tried and the last candidate is
            // 65534.
            while (port < ePortRange)
            {
                using var httpListener = new HttpListener();
                httpListener.Prefixes.Add($"http://{HttpUtils.Localhost}:{port}/");

                try
                {
                    httpListener.Start();
                    httpListener.Stop();

                    Log.Debug<ConnectionInfo>($"Free port {port} found");
                    return true;
                }
                catch
                {
                    Log.Debug<ConnectionInfo>($"Port {port} not available");
                }

                ++port;
            }

            // Set to 0 only to satisfy the out parameter. The constructor ignores it when the
            // method returns false.
            port = 0;
            
            return false;
        }
    }
}
