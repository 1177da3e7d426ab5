/*
 * Value type carrying a session's tokens, scope and expiration; the session service stores it per
 * client id and restores it from there.
 */
using System;

namespace BelviLix.Authentication.Models
{
    public struct AuthSessionInfo
    {
        #region Constructors

        /// <summary>
        /// The constructor is internal, so outside code can only use default or fill in the
        /// setters.
        /// </summary>
        internal AuthSessionInfo(string accessToken, string identityToken, string refreshToken, string scope, DateTimeOffset expiration)
        {
            AccessToken   = accessToken;
            IdentityToken = identityToken;
            RefreshToken  = refreshToken;
            Scope         = scope;
            Expiration    = expiration;
        }

        #endregion



        #region Properties 

        public string AccessToken { get; set; }

        public string IdentityToken { get; set; }

        public string RefreshToken { get; set; }

        public string Scope { get; set; }

        /// <summary>
        /// The expiration timer compares this with the local clock on every tick.
        /// </summary>
        public DateTimeOffset Expiration { get; set; }
        #endregion


        #region Overloads 

        public override string ToString()
        {
            // The text contains the full access, identity and refresh tokens plus the scope;
            // Expiration is left out.
            return $"-- Access token --{Environment.NewLine}{Environment.NewLine}{AccessToken}{Environment.NewLine}{Environment.NewLine}-- Identity token --{Environment.NewLine}{Environment.NewLine}{IdentityToken}{Environment.NewLine}{Environment.NewLine}-- Refresh token --{Environment.NewLine}{Environment.NewLine}{RefreshToken}{Environment.NewLine}{Environment.NewLine}-- Scope -- {Environment.NewLine}{Environment.NewLine}{Scope}";
        }

        #endregion
    }
}
