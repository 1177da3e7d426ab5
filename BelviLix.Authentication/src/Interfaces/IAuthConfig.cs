using BelviLix.Authentication.Models;

namespace BelviLix.Authentication.Interfaces
{
    /// <summary>
    /// Represents configuration object that is required for authentication
    /// </summary>
    public interface IAuthConfig
    {
        /// <summary>
        /// Connection related connfifuration
        /// </summary>
        AuthConnection AuthConnection { get; set; }
        /// <summary>
        /// Type name definitions for json claims. These are required for identifying standard json claims
        /// as well as custom values.
        /// </summary>
        UserClaimTypes UserClaimTypes { get; set; }
    }
}
