/*
 * Checks the client and config for null, then builds an AuthenticationManager and wraps it in
 * AuthenticationManagerConcurrencyPrevention. Callers receive the wrapper, not the bare manager.
 */
using System;
using BelviLix.Authentication.Internal.Interfaces;
using BelviLix.Authentication.Internal.Services;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Internal.Factories
{
    /// <summary>
    /// Creates pre-configured instances of <see cref="IAuthenticationManager" />
    /// </summary>
    internal static class AuthenticationManagerFactory
    {
        public static IAuthenticationManager Create(
            IClient client,
            IAuthConfig config)
        {
            // Config is checked before client, so when both are null the exception names config.
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config), "Config not provided");
            }
            
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client), "Client not provided");
            }

            return new AuthenticationManagerConcurrencyPrevention(
                new AuthenticationManager(client, config)
            );
        }
    }
}
