using System;
using System.Threading.Tasks;
using BelviLix.Authentication.Enums;
using BelviLix.Authentication.Models;

namespace BelviLix.Authentication.Interfaces
{
    /// <summary>
    /// Authentication session service
    /// </summary>
    public interface IAuthSessionService
    {
        /// <summary>
        /// Session is about the expire
        /// </summary>
        event EventHandler<string> SessionExpiring;
        /// <summary>
        /// Session has expired, user has to login again
        /// </summary>
        event EventHandler<string> SessionExpired;

        /// <summary>
        /// Authenticates session
        /// </summary>
        /// <param name="sessionOpts"></param>
        /// <returns></returns>
        Task<AuthSession> SignInAsync(AuthSessionOptions sessionOpts);
        /// <summary>
        /// Invalidates session
        /// </summary>
        /// <returns></returns>
        Task SignOutAsync();
        /// <summary>
        /// Restores session
        /// </summary>
        /// <param name="sessionOpts"></param>
        /// <returns>Restored session object</returns>
        Task<AuthSession> RestoreSessionAsync(AuthSessionOptions sessionOpts);
        /// <summary>
        /// Refresh session
        /// </summary>
        /// <returns></returns>
        Task RefreshSessionAsync();
    }
}
