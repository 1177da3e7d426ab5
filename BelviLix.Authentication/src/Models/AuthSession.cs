/*
 * Represents one sign-in: its status, tokens, options and last error, with user details read from
 * the claim container it shares with the service that created it. The service calls Init to mark
 * it Authenticated or SetFailed to mark it Failed.
 */
using BelviLix.Authentication.Enums;
using BelviLix.Authentication.Internal.Interfaces;
using BelviLix.Authentication.Internal.Utils;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Models
{
    public class AuthSession
    {
        #region Fields

        private readonly IClaimContainerService _claimService;

        #endregion



        #region Constructors

        internal AuthSession(IClaimContainerService claimService, AuthSessionOptions opts)
        {
            Log.Verbose<AuthSession>("Ctor(IClaimValueService, AuthSessionOptions)");
            _claimService = claimService;
            Options       = opts;
        }

        #endregion



        #region Properties

        public AuthenticationStatus Status { get; internal set; }
        internal AuthSessionOptions Options { get; private set; }
        public AuthSessionInfo SessionInfo { get; private set; }

        /// <summary>
        /// Rebuilt from the current claims on every read; the name joins first and last name with a
        /// space, and every field is null unless the status is Authenticated.
        /// </summary>
        public AuthUserInfo UserInfo => SignedIn ? new AuthUserInfo(_claimService.Id, _claimService.FirstName + " " + _claimService.LastName, _claimService.Email) : default(AuthUserInfo);
        public IClaimValueService ClaimValueService => _claimService;

        public string LastError { get; set; }
        public bool SignedIn => Status == AuthenticationStatus.Authenticated;

        #endregion



        #region Public methods

        internal void Init(AuthSessionInfo asi)
        {
            Log.Verbose<AuthSession>("Init(AuthSessionInfo)");
            SessionInfo = asi;
            // Init leaves LastError unchanged, so an error from an earlier failure stays readable
            // after a successful refresh.
            Status      = AuthenticationStatus.Authenticated;
        }

        internal void SetFailed(string error)
        {
            Log.Verbose<AuthSession>("SetFailed(string)");
            Log.Information("error: \"" + error + "\"");
            Status    = AuthenticationStatus.Failed;
            LastError = error;
        }
        #endregion
    }
}
