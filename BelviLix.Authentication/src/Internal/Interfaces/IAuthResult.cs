/*
 * Declares what one identity-provider call returns: the tokens, the granted scope and the
 * access-token expiry, the user's claims, and on failure an error code and description marked by
 * IsError.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace BelviLix.Authentication.Internal.Interfaces
{
    /// <summary>
    /// Result of a sign-in, refresh or user info call
    /// </summary>
    internal interface IAuthResult
    {
        string AccessToken { get; }
        string IdentityToken { get; }
        string RefreshToken { get; }
        string Scope { get; }
        /// <summary>
        /// An absolute point in time with an offset, not a lifetime in seconds.
        /// </summary>
        DateTimeOffset AccessTokenExpiration { get; }
        bool IsError { get; }
        IEnumerable<Claim> Claims { get; }
        string Error { get; }
        string ErrorDescription { get; }
    }
}
