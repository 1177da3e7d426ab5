/*
 * Adapts an IdentityModel login result to IAuthResult. Unlike the refresh and user-info adapters,
 * every member passes through to the wrapped result.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using IdentityModel.OidcClient;
using BelviLix.Authentication.Internal.Interfaces;

namespace BelviLix.Authentication.Internal.Models
{
    /// <summary>
    /// Auth result
    /// </summary>
    internal class SignInResult : IAuthResult
    {
        private readonly LoginResult _loginResult;

        public SignInResult(LoginResult loginResult)
        {
            _loginResult = loginResult;
        }

        public string AccessToken => _loginResult.AccessToken;

        public string IdentityToken => _loginResult.IdentityToken;

        public string RefreshToken => _loginResult.RefreshToken;

        /// <summary>
        /// Scope and Claims reach one level deeper, through the login result's TokenResponse and
        /// User objects.
        /// </summary>
        public string Scope => _loginResult.TokenResponse.Scope;

        public DateTimeOffset AccessTokenExpiration => _loginResult.AccessTokenExpiration;

        public bool IsError => _loginResult.IsError;

        public IEnumerable<Claim> Claims => _loginResult.User.Claims;

        public string Error => _loginResult.Error;

        public string ErrorDescription => _loginResult.ErrorDescription;
    }
}
