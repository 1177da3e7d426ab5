namespace BelviLix.Authentication.Interfaces
{
    /// <summary>
    /// Possible user claim values. In additional claims use <see cref="IClaimValueService" />
    /// </summary>
    public interface IUserClaims
    {
        /// <summary>
        /// First name
        /// </summary>
        /// <value></value>
        string? FirstName { get; }
        /// <summary>
        /// Last name
        /// </summary>
        /// <value></value>
        string? LastName { get; }
        /// <summary>
        /// Email address
        /// </summary>
        /// <value></value>
        string? Email { get; }
        /// <summary>
        /// User, JWT subject Id
        /// </summary>
        string? Id { get; }
        /// <summary>
        /// These are raw claim values kept as strings. Time claims such as NotBefore, Expiration,
        /// IssuedAt and AuthTime are not converted to dates.
        /// </summary>
        string? NotBefore { get; }
        string? Expiration { get; }
        string? Issuer { get; }
        string? Audience { get; }
        string? IssuedAt { get; }
        string? AccessTokenHash { get; }
        string? StateHash { get; }
        string? SessionId { get; }
        /// <summary>
        /// Subject is listed separately from Id above, and the two may be filled from different
        /// claim types.
        /// </summary>
        string? Subject { get; }
        string? AuthTime { get; }
        string? IdentityProvider { get; }
        string? AuthMethodsRef { get; }
    }
}
