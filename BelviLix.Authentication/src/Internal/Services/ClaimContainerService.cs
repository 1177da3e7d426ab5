/*
 * Holds the current user's claims in one list and answers lookups against it, both generic ones by
 * claim type and named ones such as FirstName or Email, whose claim type names come from the
 * configuration's UserClaimTypes. SetClaims replaces the whole list, and every getter reads the
 * list at call time, so values change as soon as new claims are set. Missing or empty claims come
 * back as empty strings rather than null.
 */
using BelviLix.Authentication.Interfaces;
using BelviLix.Authentication.Internal.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace BelviLix.Authentication.Internal.Services
{
    internal class ClaimContainerService : IClaimContainerService, IClaimValueService, IUserClaims
    {
        private IAuthConfig _authConfig;

        /// <summary>
        /// Starts empty, so every named property returns an empty string until SetClaims is called.
        /// </summary>
        private List<Claim> claimsList = new List<Claim>();

        public string FirstName => TryGetClaimValue(_authConfig.UserClaimTypes.FirstName, out var value) ? value : string.Empty;
        public string LastName => TryGetClaimValue(_authConfig.UserClaimTypes.LastName, out var value) ? value : string.Empty;
        public string Email => TryGetClaimValue(_authConfig.UserClaimTypes.Email, out var value) ? value : string.Empty;
        public string Id => TryGetClaimValue(_authConfig.UserClaimTypes.Id, out var value) ? value : string.Empty;
        public string NotBefore => TryGetClaimValue(_authConfig.UserClaimTypes.NotBefore, out var value) ? value : string.Empty;
        public string Expiration => TryGetClaimValue(_authConfig.UserClaimTypes.Expiration, out var value) ? value : string.Empty;
        public string Issuer => TryGetClaimValue(_authConfig.UserClaimTypes.Issuer, out var value) ? value : string.Empty;
        public string Audience => TryGetClaimValue(_authConfig.UserClaimTypes.Audience, out var value) ? value : string.Empty;
        public string IssuedAt => TryGetClaimValue(_authConfig.UserClaimTypes.IssuedAt, out var value) ? value : string.Empty;
        public string AccessTokenHash => TryGetClaimValue(_authConfig.UserClaimTypes.AccessTokenHash, out var value) ? value : string.Empty;
        public string StateHash => TryGetClaimValue(_authConfig.UserClaimTypes.StateHash, out var value) ? value : string.Empty;
        public string SessionId => TryGetClaimValue(_authConfig.UserClaimTypes.SessionId, out var value) ? value : string.Empty;
        public string Subject => TryGetClaimValue(_authConfig.UserClaimTypes.Subject, out var value) ? value : string.Empty;
        public string AuthTime => TryGetClaimValue(_authConfig.UserClaimTypes.AuthTime, out var value) ? value : string.Empty;
        public string IdentityProvider => TryGetClaimValue(_authConfig.UserClaimTypes.IdentityProvider, out var value) ? value : string.Empty;
        public string AuthMethodsRef => TryGetClaimValue(_authConfig.UserClaimTypes.AuthMethodsRef, out var value) ? value : string.Empty;
        /// <summary>
        /// Lazy projection over the live list with one entry per claim, so a type present twice
        /// appears twice.
        /// </summary>
        public IEnumerable<string> AvailableClaims => claimsList.Select(c => c.Type);

        public ClaimContainerService(IAuthConfig authConfig)
        {
            _authConfig = authConfig;
        }

        /// <summary>
        /// Returns whether user contains certain claim
        /// </summary>
        /// <param name="claim">The name of the claim which existence will be checked</param>
        /// <returns></returns>
        public bool HasClaim(string claim)
        {
            // Matches types with an invariant-culture comparison, while TryGetClaimValue uses
            // plain equality; a claim whose value is empty makes this true even though
            // TryGetClaimValue reports false.
            return claimsList?.Any(c => string.Equals(c.Type, claim, StringComparison.InvariantCulture)) ?? false;
        }

        /// <summary>
        /// Try to get claim value
        /// </summary>
        /// <param name="claim">The name of the claim which value will be fetched</param>
        /// <param name="value">The current claim value or empty if the claim is non-existing</param>
        /// <returns>True/false based on if the value was found or not</returns>
        public bool TryGetClaimValue(string claim, out string value)
        {
            // With duplicate types the first claim in list order wins; for example, two "email"
            // claims yield the value of the one added first.
            value = (claimsList?.FirstOrDefault(c => c.Type == claim)?.Value) ?? string.Empty;
            return !string.IsNullOrEmpty(value);
        }

        public void SetClaims(IEnumerable<Claim> claims)
        {
            // Clearing first means the new set fully replaces the old one; a null argument makes
            // AddRange throw after the list is already empty.
            claimsList.Clear();
            claimsList.AddRange(claims);
        }
    }
}
