/*
 * Per-session choices for how expiry is handled and whether disposing the service signs the user
 * out.
 */
using BelviLix.Authentication.Enums;

namespace BelviLix.Authentication.Models
{
    public struct AuthSessionOptions
    {
        #region Constructors

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="refreshMethod">Session refresh method</param>
        /// <param name="implicitSignOut">sign out on dispose</param>
        public AuthSessionOptions(SessionRefreshMethod refreshMethod, bool implicitSignOut)
        {
            // The service reads RefreshMethod on each timer tick and ImplicitSignOut in Dispose.
            // default(AuthSessionOptions) gets the enum's default value and false, whereas Default
            // uses Implicit and false.
            RefreshMethod  = refreshMethod;
            ImplicitSignOut = implicitSignOut;
        }

        #endregion



        #region Properties 

        /// <summary>
        /// The session expiration method
        /// </summary>
        public SessionRefreshMethod RefreshMethod { get; }

        /// <summary>
        /// Sign out session on dispose.
        /// </summary>
        public bool ImplicitSignOut { get; }

        #endregion



        #region Static

        /// <summary>
        /// Default session options.
        /// </summary>
        public static AuthSessionOptions Default = new AuthSessionOptions(SessionRefreshMethod.Implicit, false);

        #endregion
    }
}
