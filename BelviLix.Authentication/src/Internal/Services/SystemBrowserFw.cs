/*
 * Implements IdentityModel's IBrowser for a desktop OIDC sign-in. It opens the system browser at
 * the start URL and captures the redirect on a loopback listener. BeginScope must run before
 * InvokeAsync: it creates a LoopbackHttpListener for the port, path and timeout in ConnectionInfo
 * and wraps it in a BrowserResponseScope, which it returns. InvokeAsync then opens the browser and
 * waits for that listener's callback. An empty result or a cancellation is reported as Timeout,
 * and any other error inside the wait as UnknownError. Only one live scope is allowed at a time.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient.Browser;
using BelviLix.Authentication.Internal.Models;
using BelviLix.Authentication.Internal.Utils;

namespace BelviLix.Authentication.Internal.Services
{
    /// <summary>
    /// Framework based system browser. Creates a <see cref="LoopbackHttpListener" /> with a port
    /// provided in <see cref="ConnectionInfo" />. OIDC stuff is handled using 
    /// <see cref="IdentityModel.OidcClient.Browser.BrowserOptions" /> .
    /// </summary>
    internal class SystemBrowserFw : IBrowser
    {
        /// <summary>
        /// The latest scope and its listener. BeginScope always sets both together, so InvokeAsync
        /// reads a pair that comes from the same BeginScope call.
        /// </summary>
        private BrowserResponseScope? _responseScope;
        private LoopbackHttpListener? _listener;

        public SystemBrowserFw()
        {
            Log.Verbose<SystemBrowserFw>("Ctor(ConnectionInfo, Action<IRespondent>)");
        }

        /// <summary>
        /// Creates new response scope and a <see cref="LoopbackHttpListener" />
        /// </summary>
        /// <param name="ci"></param>
        /// <returns></returns>
        public BrowserResponseScope BeginScope(ConnectionInfo ci)
        {
            // A live scope that is not disposing blocks a new one with an exception. A scope that
            // is disposing only triggers a warning and is replaced.
            if ((_responseScope?.IsAlive ?? false) && !_responseScope.IsDispoing)
            {
                Log.Error<SystemBrowserFw>("Previous response scope was still open.");
                throw new InvalidOperationException("Previous response scope was still open.");
            }

            if (_responseScope?.IsDispoing ?? false)
            {
                Log.Warning<SystemBrowserFw>("Previous response scope is still disposing.");
            }

            // ConnectionInfo leaves Port null when its search found no free port, so that case
            // fails here, before any listener exists.
            if (!ci.Port.HasValue)
            {
                Log.Error<SystemBrowserFw>("Port is undefined.");
                throw new InvalidOperationException("Port is undefined.");
            }

            // A negative timeout becomes positive, so -30 becomes 30 seconds; a negative delay
            // other than infinite would make Task.Delay throw. Math.Abs throws OverflowException
            // for int.MinValue.
            int timeoutSecs = Math.Abs(ci.TimeOutSecs);
            
            _listener = new LoopbackHttpListener(ci.Port.Value, ci.Path, timeoutSecs);
            _responseScope = new BrowserResponseScope(_listener, 5000);

            return _responseScope;
        }

        /// <summary>
        /// Invoke browser, wait for callback and return results
        /// </summary>
        /// <param name="options">Browser options</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<BrowserResult> InvokeAsync(
            BrowserOptions options,
            CancellationToken cancellationToken = default)
        {
            Log.Verbose<SystemBrowserFw>("InvokeAsync()");

            // An empty start URL returns UnknownError, and no browser is opened.
            if (string.IsNullOrEmpty(options.StartUrl))
            {
                Log.Warning<SystemBrowserFw>("No start URL");
                return new BrowserResult
                {
                    Response = string.Empty,
                    ResultType = BrowserResultType.UnknownError,
                    Error = "Empty StartUrl."
                };
            }

            // Open the browser, this is the first step in the process.
            OpenBrowser(options.StartUrl);

            if (string.IsNullOrEmpty(options.EndUrl))
            {
                // Without an end URL, Success is returned with an empty response as soon as the
                // browser opens. No callback is awaited, and the scope's listener goes unused.
                Log.Information<SystemBrowserFw>("No end URL");
                return new BrowserResult
                {
                    Response = string.Empty,
                    ResultType = BrowserResultType.Success
                };
            }

            try
            {
                // WaitForCallbackAsync requires active scope, this is required step.
                if (_responseScope?.IsAlive != true)
                {
                    Log.Error<SystemBrowserFw>("No active scope");
                    throw new InvalidOperationException("No active scope");
                }

                // The null-forgiving operator relies on _listener having been set in the same
                // BeginScope call as the scope that passed the check above.
                string? response = await _listener!.WaitForCallbackAsync(cancellationToken);

                // This also covers the empty string that WaitForCallbackAsync returns on timeout,
                // so such a result is reported as Timeout here.
                if (string.IsNullOrWhiteSpace(response) || string.IsNullOrEmpty(response))
                {
                    Log.Warning<SystemBrowserFw>("Empty response");
                    return new BrowserResult
                    {
                        ResultType = BrowserResultType.Timeout,
                        Error = "Empty response."
                    };
                }

                Log.Debug<SystemBrowserFw>("Successful browser result got");
                return new BrowserResult
                {
                    Response = response,
                    ResultType = BrowserResultType.Success
                };
            }
            catch (TaskCanceledException ex)
            {
                // Cancellation is reported as Timeout. Exceptions from OpenBrowser are raised
                // outside this try block, so they reach the caller.
                Log.Error<SystemBrowserFw>(ex);
                return new BrowserResult
                {
                    ResultType = BrowserResultType.Timeout,
                    Error = ex.Message
                };
            }
            catch (Exception ex)
            {
                Log.Error<SystemBrowserFw>(ex);
                return new BrowserResult
                {
                    ResultType = BrowserResultType.UnknownError,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Opens browser with provided URL
        /// </summary>
        /// <param name="url"></param>
        private static void OpenBrowser(string url)
        {
            Log.Verbose<LoopbackHttpListener>("OpenBrowser()");

            try
            {
                // On .NET Framework, UseShellExecute defaults to true and the URL opens directly.
                // On .NET Core it defaults to false, this call throws, and the catch below retries
                // in a way that suits the platform.
                Process.Start(url);
            }
            catch (Exception ex)
            {
                // Windows retries through the shell; Linux and macOS hand the URL to xdg-open or
                // open. The returned Process is disposed at once, since nothing waits on the
                // browser, and an exception from a retry is not caught.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Log.Debug<SystemBrowserFw>("Hack for Windows");
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Log.Debug<SystemBrowserFw>("Hack for Linux");
                    Process.Start("xdg-open", url)?.Dispose();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Log.Debug<SystemBrowserFw>("Hack for OSX");
                    Process.Start("open", url)?.Dispose();
                }
                else
                {
                    // On any other platform, the original exception is logged as fatal and
                    // rethrown, so it escapes from InvokeAsync.
                    Log.Fatal<SystemBrowserFw>(ex);
                    throw;
                }
            }
        }
    }
}
