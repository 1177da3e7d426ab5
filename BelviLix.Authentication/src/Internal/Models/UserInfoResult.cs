/*
 * Adapts an IdentityModel user-info result to IAuthResult, exposing only its claims and its error
 * state. The class has the same name as the type it wraps, so the wrapped type is written fully
 * qualified.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using BelviLix.Authentication.Internal.Interfaces;

namespace BelviLix.Authentication.Internal.Models
{
    /// <summary>
    /// Auth result object
    /// </summary>
    internal class UserInfoResult : IAuthResult
    {
        private readonly IdentityModel.OidcClient.Results.UserInfoResult _userInfoResult;

        public UserInfoResult(IdentityModel.OidcClient.Results.UserInfoResult loginResult)
        {
            _userInfoResult = loginResult;
        }

        /// <summary>
        /// Every token and expiry member throws NotImplementedException. Only IsError, Claims,
        /// Error and ErrorDescription can be read, which is still enough for ErrorStatus.
        /// </summary>
        public string AccessToken => throw new NotImplementedException("AccessToken is not part of the user info result");

        public string IdentityToken => throw new NotImplementedException("IdentityToken is not part of the user info result");

        public string RefreshToken => throw new NotImplementedException("RefreshToken is not part of the user info result");

        public string Scope => throw new NotImplementedException("Scope is not part of the user info result");

        public DateTimeOffset AccessTokenExpiration => throw new NotImplementedException("AccessTokenExpiration is not part of the user info result");

        public bool IsError => _userInfoResult.IsError;

        public IEnumerable<Claim> Claims => _userInfoResult.Claims;

        public string Error => _userInfoResult.Error;

        public string ErrorDescription => _userInfoResult.ErrorDescription;
    }
}
