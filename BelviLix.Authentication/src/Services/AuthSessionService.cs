/*
 * Keeps one active AuthSession per service instance and drives it through sign-in, restore from a
 * stored refresh token, refresh and sign-out. Each successful path sets the claims on the shared
 * claim container, builds an AuthSessionInfo, calls Init on the session, restarts the expiration
 * timer and stores the session info under the client id through AuthSessionStorageManager. The
 * timer callback compares the remaining lifetime with the configured threshold. Depending on the
 * session's refresh method, it then raises SessionExpiring or SessionExpired, or runs the refresh
 * itself. Dispose stops the timer and, when the options ask for it, signs out a signed-in session.
 */
using BelviLix.Authentication.Enums;
using BelviLix.Authentication.Interfaces;
using BelviLix.Authentication.Internal.Extensions;
using BelviLix.Authentication.Internal.Factories;
using BelviLix.Authentication.Internal.Interfaces;
using BelviLix.Authentication.Internal.Services;
using BelviLix.Authentication.Internal.Utils;
using BelviLix.Authentication.Internal.Services;
using BelviLix.Authentication.Models;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;

namespace BelviLix.Authentication.Services
{
    /// <summary>
    /// Service for handling user sessions
    /// </summary>
    public class AuthSessionService : IAuthSessionService, IDisposable
    {
        #region Fields

        /// <summary>
        /// Makes the identity-provider calls (sign in, sign out, refresh, user info) and supplies
        /// the Config that the expiration timer reads on every tick.
        /// </summary>
        private readonly IAuthenticationManager     _authManager;
        /// <summary>
        /// One claim container is shared by every AuthSession this service creates, so SetClaims
        /// changes the user details that the current session reports.
        /// </summary>
        private readonly IClaimContainerService     _claimValueService;
        /// <summary>
        /// Key under which session info is stored and later restored.
        /// </summary>
        private readonly string                     _clientId;
        

        /// <summary>
        /// At most one expiration timer exists at a time: StartExpirationCountDown replaces it and
        /// DisposeTimer sets it to null.
        /// </summary>
        private Timer                               _timer;
        /// <summary>
        /// Null until the first sign-in or restore. Each of those replaces it with a new object,
        /// while RefreshSessionAsync updates the existing one.
        /// </summary>
        private AuthSession                         _activeSession = null;
        /// <summary>
        /// Guards _timer and the status changes made by the timer callback.
        /// </summary>
        private readonly object                     _timerLock = new object();

        #endregion



        #region Constructors

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="client">The client for login sessions</param>
        /// <param name="config">Session configurations</param>
        public AuthSessionService(IClient client, IAuthConfig config)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // Any failure while building the dependencies is logged as fatal and rethrown
            // unchanged.
            try
            {
                _claimValueService = new ClaimContainerService(config);

                _authManager = AuthenticationManagerFactory.Create(client, config);

                _clientId = client.Id;
            }
            catch (Exception e)
            {
                Log.Fatal<AuthSessionService>(e);
                throw;
            }
        }


        /// <summary>
        /// Ctor
        /// Only for tests
        /// </summary>
        /// <param name="authManager">Authentication Manager</param>
        /// <param name="clientId">Client id</param>
        internal AuthSessionService(IAuthenticationManager authManager, string clientId)
        {
            if (authManager == null)
                throw new ArgumentNullException(nameof(authManager));
            if (string.IsNullOrEmpty(clientId))
                throw new ArgumentException("Client id is empty.", nameof(clientId));

            _authManager = authManager;
            // The claim container is built from the manager's Config, so a manager passed in here
            // must expose a usable Config.
            _claimValueService = new ClaimContainerService(authManager.Config);

            _clientId = clientId;
        }


        #endregion



        #region Events
            
        /// <summary>
        /// Raised when the session is soon to be expired and explicit sesseion refresh method is used
        /// </summary>
        public event EventHandler<string> SessionExpiring;

        /// <summary>
        /// Raised when the session has expired and explicit sesseion refresh method is used
        /// </summary>
        public event EventHandler<string> SessionExpired;



        #endregion


        #region Public methods

        /// <summary>
        /// User sign in
        /// </summary>
        /// <param name="sessionOpts">additional options for session handling</param>
        /// <returns>new session</returns>
        public async Task<AuthSession> SignInAsync(AuthSessionOptions sessionOpts)
        {
            Log.Verbose<AuthSessionService>("SignInAsync(AuthSessionOptions)");

            // Only an Authenticated session blocks sign-in. A Failed, Expired, Refreshing or None
            // session is replaced by the new one.
            if (_activeSession?.Status == AuthenticationStatus.Authenticated)
            {
                Log.Error<AuthSessionService>("Invalid session status, already authenticated.");
                throw new InvalidOperationException("Already authenticated, cannot sign in");
            }

            IAuthResult data = await _authManager.SignInAsync();
            // A null result ends in an exception, whereas a result flagged as an error is returned
            // as a Failed session.
            if (data == null)
            {
                Log.Fatal<AuthSessionService>("Sign in failed / canceled.");
                throw new InvalidOperationException("SignInAsync result was null");
            }

            

            // The session is created before the error check so that an error result still reaches
            // the caller as a session with status Failed and LastError set; in that case no timer
            // starts and nothing is stored.
            DisposeTimer();
            _activeSession = new AuthSession(_claimValueService, sessionOpts);
            if (data.IsError)
            {
                Log.Warning<AuthSessionService>("SignInAsync result was an error: \"" + data.Error + "\"");
                _activeSession.SetFailed(data.ErrorStatus());
                return _activeSession;
            }
            
            // Claims are set before Init, so UserInfo already shows the new user once SignedIn
            // becomes true.
            _claimValueService.SetClaims(data.Claims);

            var sessionInfo = new AuthSessionInfo(data.AccessToken, data.IdentityToken,
                                    data.RefreshToken, data.Scope, data.AccessTokenExpiration);
            _activeSession.Init(sessionInfo);

            StartExpirationCountDown();
            AuthSessionStorageManager.StoreAuthSession(_clientId, _activeSession.SessionInfo);

            Log.Verbose<AuthSessionService>("Session created.");
            return _activeSession;
        }


        /// <summary>
        /// User sign out
        /// </summary>
        public async Task SignOutAsync()
        {
            Log.Verbose<AuthSessionService>("SignOutAsync()");

            // Only a missing session or status None blocks sign-out; Failed, Expired and
            // Refreshing sessions can still be signed out.
            if (_activeSession == null || _activeSession.Status == AuthenticationStatus.None)
            {
                Log.Error<AuthSessionService>("Not authenticated, cannot sign out");
                throw new InvalidOperationException("Not authenticated, cannot sign out");
            }

            // The timer is stopped first, so no tick can start a refresh while the sign-out is in
            // progress.
            DisposeTimer();

            // The provider's result is only logged; the status is reset and the stored session is
            // cleared whether it reported true or false.
            bool signOutStatus = await _authManager.SignOutAsync(_activeSession.SessionInfo.IdentityToken);
            Log.Information<AuthSessionService>($"Signing out status: {signOutStatus}");

            _activeSession.Status = AuthenticationStatus.None;

            // Storing a default AuthSessionInfo overwrites the saved tokens with nulls, so a later
            // RestoreSessionAsync sees an empty refresh token and returns null.
            AuthSessionStorageManager.StoreAuthSession(_clientId, default(AuthSessionInfo));

            Log.Verbose<AuthSessionService>("Sign out done");
        }


        /// <summary>
        /// Restores the user session if previously logged in
        /// </summary>
        /// <param name="sessionOpts">session configurations</param>
        /// <returns></returns>
        public async Task<AuthSession> RestoreSessionAsync(AuthSessionOptions sessionOpts)
        {
            Log.Verbose<AuthSessionService>("RestoreSession()");

            if (_activeSession?.Status == AuthenticationStatus.Authenticated)
            {
                Log.Error<AuthSessionService>("Already authenticated");
                throw new InvalidOperationException("Already authenticated, cannot restore the session");
            }

            // Every exception in this block is logged and turned into a null return, so callers
            // get null for no stored session, a failed refresh, missing claims or an error.
            try
            {
                var asi = AuthSessionStorageManager.RestoreAuthSession(_clientId);
                if (string.IsNullOrEmpty(asi.RefreshToken))
                {
                    Log.Information<AuthSessionService>("Refresh token was empty, exit");
                    return null;
                }

                Log.Verbose<AuthSessionService>("Old session found.");
                var authResult = await _authManager.RefreshSessionAsync(asi.RefreshToken);
                if (authResult == null)
                {
                    Log.Warning<AuthSessionService>("authResult was null, exit");
                    return null;
                }
                Log.Verbose<AuthSessionService>("Session refreshed.");

                // User info is fetched with the new access token; null or empty claims end the
                // restore before _activeSession or the timer is touched.
                var claims = await _authManager.GetUserInfoAsync(authResult.AccessToken);
                if (!(claims?.Claims.Any() ?? false))
                    return null;

                _claimValueService.SetClaims(claims.Claims);

                DisposeTimer();
                _activeSession = new AuthSession(_claimValueService, sessionOpts);

                // Scope comes from the stored record, while the tokens and expiration come from
                // the refresh result.
                var sessionInfo = new AuthSessionInfo(authResult.AccessToken, authResult.IdentityToken,
                                    authResult.RefreshToken, asi.Scope, authResult.AccessTokenExpiration);
                _activeSession.Init(sessionInfo);

                StartExpirationCountDown();
                AuthSessionStorageManager.StoreAuthSession(_clientId, _activeSession.SessionInfo);

                Log.Verbose<AuthSessionService>("Session recreated.");
                return _activeSession;
            }
            catch (Exception e)
            {
                Log.Error<AuthConfig>(e);
                return null;
            }


        }

        /// <summary>
        /// Refreshes the user session, extends session's expiration time
        /// </summary>
        public async Task RefreshSessionAsync()
        {
            Log.Verbose<AuthSessionService>("RefreshSessionAsync()");

            // The session must already hold a refresh token.
            if (string.IsNullOrEmpty(_activeSession?.SessionInfo.RefreshToken))
                throw new InvalidOperationException("Refresh token not provided");

            if (_activeSession == null || _activeSession.Status == AuthenticationStatus.None)
                throw new InvalidOperationException("Not authenticated, cannot refresh");

            var authResult = await _authManager.RefreshSessionAsync(_activeSession.SessionInfo.RefreshToken);
            // A null result counts as an error. The session is marked Failed (with a null error
            // text when the result is null), and the timer is not restarted, so no further
            // countdown runs.
            if (authResult?.IsError ?? true)
            {
                Log.Warning<AuthSessionService>("Refresh result was an error: \"" + authResult?.ErrorStatus() + "\"");
                _activeSession.SetFailed(authResult?.ErrorStatus());
                return;
            }

            // The scope is carried over from the current session, with null turned into an empty
            // string.
            string scope = _activeSession.SessionInfo.Scope ?? string.Empty;

            IAuthResult userInfoResult = await _authManager.GetUserInfoAsync(authResult.AccessToken);
            // When no claims come back, the method returns without changing the tokens, the status
            // or the timer.
            if (!(userInfoResult?.Claims?.Any() ?? false))
            {
                Log.Warning<AuthSessionService>("Couldn't refresh the claims.");
                return;
            }

            _claimValueService.SetClaims(userInfoResult.Claims);
            var sessionInfo = new AuthSessionInfo(authResult.AccessToken, authResult.IdentityToken,
                                    authResult.RefreshToken, scope, authResult.AccessTokenExpiration);
            DisposeTimer();
            // Init puts the status back to Authenticated, clearing any Refreshing or Expired state
            // set by the timer.
            _activeSession.Init(sessionInfo);

            StartExpirationCountDown();
            AuthSessionStorageManager.StoreAuthSession(_clientId, _activeSession.SessionInfo);

            Log.Verbose<AuthSessionService>("Refresh ready.");
        }



        /// <summary>
        /// The Dispose pattern
        /// </summary>
        public void Dispose(bool disposing)
        {
            // All exceptions are logged and swallowed, because this also runs from the finalizer.
            try
            {
                Log.Debug<AuthSessionService>($"Dispose ({disposing})");
                if (disposing)
                    GC.SuppressFinalize(this);

                DisposeTimer();

                // Sign-out on dispose happens only when Dispose is called directly, the options
                // request it and the session is currently Authenticated.
                if (disposing && (_activeSession?.Options.ImplicitSignOut ?? false))
                {
                    if (_activeSession?.SignedIn ?? false)
                    {
                        // Blocks the disposing thread until SignOutAsync finishes on a thread-pool
                        // thread.
                        Task.Run(SignOutAsync).Wait();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error<AuthSessionService>(e);
            }
        }


        /// <summary>
        /// The Dispose pattern
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Dtor
        /// </summary>
        ~AuthSessionService()
        {
            // Passes false, so SuppressFinalize and the implicit sign-out are skipped, but the
            // timer is still stopped.
            Dispose(false);
        }

        #endregion




        #region Private methods

        private void StartExpirationCountDown()
        {
            Log.Verbose<AuthSessionService>("StartExpirationCountDown()");

            DisposeTimer();

            // These locals are captured by this timer's callback alone, so each new countdown
            // starts with its own flag.
            bool expirationHandled = false;
            Timer timer = null;

            // With a due time of zero, the first check runs at once; after that it repeats every
            // ExpireCheckIntervalSecs on thread-pool threads.
            lock (_timerLock)
            _timer = timer = new Timer((object state) =>
            {
                Log.Verbose<AuthSessionService>("Expiration count down timer");

                if (expirationHandled)
                {
                    Log.Debug<AuthSessionService>("Expiration already handled, exit.");
                    return;
                }

                // Math.Abs makes a negative configured threshold act like the same positive value.
                var expireThreshold = TimeSpan.FromSeconds(Math.Abs(_authManager.Config.AuthConnection.RefreshPriorExpireThresholdSecs));
                // Example: expiration 12:00:00 and local time 11:59:00 give 60 s left; with a
                // threshold of 120 s, 60 < 120, so this tick acts.
                var timeToExpire = _activeSession.SessionInfo.Expiration - new DateTimeOffset(DateTime.Now);

                // While the remaining time is still at or above the threshold, the tick does
                // nothing.
                if (timeToExpire < expireThreshold)
                {
                    Log.Debug<AuthSessionService>("timeToExpire < expireThreshold");

                    bool refresh = false, expired = false, expiring = false;
                    lock (_timerLock)
                    {
                        // A tick of a replaced or disposed timer leaves the session alone.
                        if (!ReferenceEquals(_timer, timer))
                            return;

                        // Less than 0.1 s left, including negative values, counts as expired.
                        if (timeToExpire.TotalSeconds < 0.1)
                        {
                            //  Done!
                            Log.Debug<AuthSessionService>("Session expired");
                            expirationHandled = true;

                            _activeSession.Status = AuthenticationStatus.Expired;

                            // With refresh method None, the session is marked Expired and the
                            // timer stops without raising any event.
                            if (_activeSession.Options.RefreshMethod == SessionRefreshMethod.None)
                            {
                                Log.Debug<AuthSessionService>("Refresh method was none");

                                DisposeTimer();
                                return;
                            }
                            else if (_activeSession.Options.RefreshMethod == SessionRefreshMethod.Explicit)
                            {
                                Log.Debug<AuthSessionService>("Refresh method was explicit");

                                // In Explicit mode, SessionExpired and then SessionExpiring are
                                // raised after the lock on the same tick; expirationHandled makes
                                // every later tick exit early.
                                expired = true;
                            }
                        }
                        else
                        {
                            // Inside the threshold but not yet expired.
                            _activeSession.Status = AuthenticationStatus.Refreshing;
                        }


                        // In Explicit mode, SessionExpiring is raised again on every tick inside
                        // the threshold until expiry, or until a refresh restarts the countdown.
                        if (_activeSession.Options.RefreshMethod == SessionRefreshMethod.Explicit)
                        {
                            Log.Debug<AuthSessionService>("Explicit refresh");

                            expiring = true;
                        }
                        else if (_activeSession.Options.RefreshMethod == SessionRefreshMethod.Implicit)
                        {

                            Log.Debug<AuthSessionService>("Implicit refresh");

                            // The flag is set and the timer disposed before the refresh, so no
                            // later tick can start a second one; a successful RefreshSessionAsync
                            // starts a new countdown.
                            expirationHandled = true;
                            DisposeTimer();
                            refresh = true;
                        }
                    }

                    // The events and the refresh run outside the lock, since a refresh (also one a
                    // handler waits for) restarts the countdown, which takes the lock.
                    if (expired)
                        SessionExpired?.Invoke(_activeSession, _activeSession.SessionInfo.RefreshToken);
                    if (expiring)
                        SessionExpiring?.Invoke(_activeSession, _activeSession.SessionInfo.RefreshToken);
                    if (refresh)
                    {
                        try
                        {
                            Task.Run(RefreshSessionAsync).Wait();
                        }
                        catch (Exception e)
                        {
                            Log.Error<AuthSessionService>(e);
                        }
                    }
                }
            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(_authManager.Config.AuthConnection.ExpireCheckIntervalSecs));

            
        }

        /// <summary>
        /// Accepts a null timer, so callers may call it more than once.
        /// </summary>
        private void DisposeTimer()
        {
            lock (_timerLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }



        #endregion
    }
}
