/*
 * Declares the identity-provider calls behind a session: an interactive sign-in, user info read
 * with an access token, a refresh with a refresh token, and sign-out with the identity token.
 * Config exposes the IAuthConfig.
 */
using System.Threading.Tasks;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Internal.Interfaces
{
    /// <summary>
    /// Makes the identity-provider calls
    /// </summary>
    internal interface IAuthenticationManager
    {
        IAuthConfig Config { get; }
        Task<IAuthResult> SignInAsync();
        Task<IAuthResult> GetUserInfoAsync(string accessToken);
        Task<IAuthResult> RefreshSessionAsync(string refreshToken);
        Task<bool> SignOutAsync(string idToken);
    }
}
