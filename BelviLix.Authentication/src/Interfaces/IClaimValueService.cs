using System.Collections.Generic;

namespace BelviLix.Authentication.Interfaces
{
    /// <summary>
    /// Identifies claim values available in a claim collection and converts
    /// them into user friendly readable values.
    /// </summary>
    public interface IClaimValueService : IUserClaims
    {
        /// <summary>
        /// All successfully fetched claims and their values
        /// </summary>
        /// <value></value>
        IEnumerable<string> AvailableClaims { get; }

        /// <summary>
        /// Tests if claim is available and has a value
        /// </summary>
        /// <param name="claim"></param>
        /// <returns></returns>
        bool HasClaim(string claim);

        /// <summary>
        /// Tries to fetch a claim value
        /// </summary>
        /// <param name="claim"></param>
        /// <param name="value"></param>
        /// <returns>Claim value exists</returns>
        bool TryGetClaimValue(string claim, out string? value);
    }
}
