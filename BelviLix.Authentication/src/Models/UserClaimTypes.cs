/*
 * Holds one string per user or token field; it is loaded as part of AuthConfig and passed, through
 * that config, to the claim container that the sessions read.
 */
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Models
{
    public class UserClaimTypes : IUserClaims
    {
        #region Properties 

        /// <summary>
        /// User's first name
        /// </summary>
        public string FirstName { get; set; }
        /// <summary>
        /// User's last (sur)name
        /// </summary>
        public string LastName { get; set; }
        /// <summary>
        /// User email address
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// User's Id
        /// </summary>
        public string Id { get; set; }

        public string NotBefore { get; set; }
        public string Expiration { get; set; }
        public string Issuer { get; set; }
        public string Audience { get; set; }
        public string IssuedAt { get; set; }
        public string AccessTokenHash { get; set; }
        public string StateHash { get; set; }
        public string SessionId { get; set; }
        public string Subject { get; set; }
        public string AuthTime { get; set; }
        public string IdentityProvider { get; set; }
        public string AuthMethodsRef { get; set; }
        #endregion
    }
}
