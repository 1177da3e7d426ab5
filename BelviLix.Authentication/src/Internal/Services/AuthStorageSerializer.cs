using BelviLix.Authentication.Internal.Interfaces;
using BelviLix.Authentication.Models;
using System.Text.Json;

namespace BelviLix.Authentication.Internal.Services
{
    /// <summary>
    /// Serialized used to persist the session.
    /// </summary>
    internal class AuthStorageSerializer : IAuthStorageSerializer
    {
        /// <summary>
        /// Serializes authentication session information to string.
        /// </summary>
        /// <param name="session">The session information to serialize.</param>
        /// <returns>Serialized string representing the session information.</returns>
        public string Serialize(AuthSessionInfo session)
        {
            // Uses default System.Text.Json options; only public properties of the session are
            // stored.
            return JsonSerializer.Serialize(session);
        }

        /// <summary>
        /// Deserializes an authentication session information from string.
        /// </summary>
        /// <param name="sessionStr">The string to deserialize.</param>
        /// <returns>The deserialized session information.</returns>
        public AuthSessionInfo Deserialize(string sessionStr)
        {
            // A literal JSON "null" deserializes to null instead of throwing.
            return JsonSerializer.Deserialize<AuthSessionInfo>(sessionStr);
        }
    }
}
