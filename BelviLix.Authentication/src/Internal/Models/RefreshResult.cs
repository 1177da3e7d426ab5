/*
 * Adapts an IdentityModel refresh-token result to IAuthResult, passing through the tokens, the
 * access-token expiry and the error fields.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using IdentityModel.OidcClient.Results;
using BelviLix.Authentication.Internal.Interfaces;

namespace BelviLix.Authentication.Internal.Models
{
    /// <summary>
    /// Auth result object
    /// </summary>
    internal class RefreshResult : IAuthResult
    {
        private readonly RefreshTokenResult _refreshResult;

        public RefreshResult(RefreshTokenResult loginResult)
        {
            _refreshResult = loginResult;
        }

        public string AccessToken => _refreshResult.AccessToken;

        public string IdentityToken => _refreshResult.IdentityToken;

        public string RefreshToken => _refreshResult.RefreshToken;

        /// <summary>
        /// Scope and Claims throw on any access. Code that handles IAuthResult in general must
        /// therefore know it holds a refresh result before reading them; ErrorStatus is unaffected,
        /// since it reads only the error fields.
        /// </summary>
        public string Scope => throw new NotImplementedException("Scope is not part of the refresh result");

        public DateTimeOffset AccessTokenExpiration => _refreshResult.AccessTokenExpiration;

        public bool IsError => _refreshResult.IsError;

        public IEnumerable<Claim> Claims => throw new NotImplementedException("Claims are not part of the refresh result");

        public string Error => _refreshResult.Error;

        public string ErrorDescription => _refreshResult.ErrorDescription;
    }
}
