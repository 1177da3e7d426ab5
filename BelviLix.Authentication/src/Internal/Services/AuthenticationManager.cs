/*
 * Drives sign-in, user-info lookup, token refresh and sign-out against an OpenID Connect authority
 * through one IdentityModel OidcClient built in the constructor. The system browser wrapper is
 * shared with that client; SignInAsync opens a browser scope on a local port, points the redirect
 * URI at it, runs the login and sends a success or failure HTML page back to the browser before
 * the scope closes. Each operation overwrites the shared client's RedirectUri first, so calls must
 * not overlap on one instance.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using BelviLix.Authentication.Interfaces;
using BelviLix.Authentication.Internal.Extensions;
using BelviLix.Authentication.Internal.Interfaces;
using BelviLix.Authentication.Internal.Models;
using BelviLix.Authentication.Internal.Utils;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using Log = BelviLix.Authentication.Internal.Utils.Log;

namespace BelviLix.Authentication.Internal.Services
{
    internal class AuthenticationManager : IAuthenticationManager
    {
        private OidcClient _oidcClient;
        /// <summary>
        /// Handed to OidcClientOptions.Browser, so the same instance serves both the login browser
        /// flow and the response scopes.
        /// </summary>
        private SystemBrowserFw _browser;

        /// <inheritdoc />
        public IAuthConfig Config { get; }

        public AuthenticationManager(IClient client, IAuthConfig config)
        {
            Log.Verbose<AuthenticationManager>($"Ctor({nameof(IClient)}, {nameof(IAuthConfig)})");

            Config = config;
            // Must be assigned before CreateOIDCClient runs, since that method copies this field
            // into the options; Config must likewise be set first because the options read it.
            _browser = new SystemBrowserFw();
            _oidcClient = CreateOIDCClient(client);
        }

        /// <inheritdoc />
        public async Task<IAuthResult> SignInAsync()
        {
            Log.Verbose<AuthenticationManager>($"{nameof(SignInAsync)}()");

            // The port is left null here; the redirect URI below uses whatever port the
            // ConnectionInfo holds once the scope has begun.
            ConnectionInfo connectionInfo = new ConnectionInfo(port: null, timeoutSecs: Config.AuthConnection.TimeOutSecs);
            using (BrowserResponseScope browserScope = _browser.BeginScope(connectionInfo))
            {
                Log.Debug<AuthenticationManager>("Begin browser scope");
                
                _oidcClient.Options.RedirectUri = $"http://{HttpUtils.Localhost}:{connectionInfo.Port}"; // Must match Redirect URI in Web page, e.g. <http://localhost:7890>

                // Open system browser to start authentication
                LoginResult loginResult = await _oidcClient.LoginAsync(new LoginRequest());

                // A null login result is not logged as an error here, but it still leads to the
                // failure page below, since only an IsError of false selects login_ready.html.
                if (loginResult?.IsError ?? false)
                {
                    Log.Warning<AuthenticationManager>($"OIDC client {nameof(OidcClient.LoginAsync)} returned an error: \"{loginResult.Error}\"");
                    Log.Warning<AuthenticationManager>($"Error description: \"{loginResult.ErrorDescription}\"");
                    // Headers exist only when the error came back with a token endpoint response;
                    // otherwise the null-conditional chain skips the dump.
                    var headers = loginResult?.TokenResponse?.HttpResponse?.Headers;
                    headers?.ToList()?.ForEach(h => Log.Debug<AuthenticationManager>($"Header: {h.Key} = {h.Value}"));
                }

                // Needs to correspond to loginResult => implies browser scope
                string responseHtml = ResourceUtils.ReadEmbeddedResource(loginResult?.IsError == false ? "login_ready.html" : "login_failed.html");
                // Sent inside the using block so the browser gets its page before the scope is
                // disposed.
                await browserScope.Respondent.ResponseAsync(responseHtml);

                Log.Debug<AuthenticationManager>("Exit from browser scope");

                return new SignInResult(loginResult);
            }
        }

        /// <inheritdoc />
        public async Task<IAuthResult> GetUserInfoAsync(string accessToken)
        {
            Log.Verbose<AuthenticationManager>($"{nameof(GetUserInfoAsync)}(string)");

            if (_oidcClient == null)
            {
                Log.Warning<AuthenticationManager>("OIDC client is null, exit.");
                return null;
            }

            // Clears the redirect URI that an earlier sign-in pointed at its local port, since
            // this call needs no redirect.
            _oidcClient.Options.RedirectUri = string.Empty;
            var userInfoResult = await _oidcClient.GetUserInfoAsync(accessToken);
            return new UserInfoResult(userInfoResult);
        }

        /// <inheritdoc />
        public async Task<IAuthResult> RefreshSessionAsync(string refreshToken)
        {
            Log.Verbose<AuthenticationManager>($"{nameof(RefreshSessionAsync)}(string)");

            if (_oidcClient == null)
            {
                Log.Warning<AuthenticationManager>("OIDC client is null, exit.");
                return null;
            }

            _oidcClient.Options.RedirectUri = string.Empty;

            var refreshResult = await _oidcClient.RefreshTokenAsync(refreshToken);
            if (!refreshResult?.IsError ?? true)
            {
                Log.Debug<AuthenticationManager>("Successful refresh");
                return new RefreshResult(refreshResult);
            }
            else
            {
                Log.Debug<AuthenticationManager>("Failed refresh");
                // A failed refresh returns null instead of a result object, so callers must check
                // for null.
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<bool> SignOutAsync(string idToken)
        {
            Log.Verbose<AuthenticationManager>($"{nameof(SignOutAsync)}()");

            if (_oidcClient == null)
            {
                Log.Warning<AuthenticationManager>("OIDC client is null, exit.");
                return false;
            }

            _oidcClient.Options.RedirectUri = string.Empty;

            // Hidden display mode asks the browser to perform the end-session request without
            // showing a window, and the ID token hint tells the authority which session to end.
            var logoutRequest = new LogoutRequest
            {
                BrowserDisplayMode = DisplayMode.Hidden,
                IdTokenHint = idToken
            };

            var logoutResult = await _oidcClient.LogoutAsync(logoutRequest);
            if (logoutResult.IsError)
            {
                Log.Warning<AuthenticationManager>($"Logout failed: \"{logoutResult.Error}\"");
                return false;
            }
            else
            {
                return true;
            }
        }

        private OidcClient CreateOIDCClient(IClient client)
        {
            // A null or empty configured separator falls back to a single space, the separator the
            // OAuth scope parameter uses.
            var scopeSeparator = string.IsNullOrEmpty(Config.AuthConnection.ScopeStringSeparator) ? " " : Config.AuthConnection.ScopeStringSeparator;
            // FilterClaims set to false keeps every claim the authority returns instead of
            // dropping protocol claims.
            OidcClientOptions options = new OidcClientOptions
            {
                Authority = Config.AuthConnection.AuthorityURL,
                ClientId = client.Id,
                RedirectUri = string.Empty,
                Scope = client.GetScopesString(scopeSeparator),
                FilterClaims = false,
                Browser = _browser,
                ClientSecret = client.ClientSecret
            };

            // Inject Serilog logger to IdentityModel OIDC client
            options.LoggerFactory.AddSerilog(Log.Logger, false);
            
            return new OidcClient(options);
        }
    }
}
