namespace BelviLix.Authentication.Interfaces
{
    /// <summary>
    /// Client object that holds required attributes for finding an oidc authentication server
    /// </summary>
    public interface IClient
    {
        /// <summary>
        /// Unique client Id, this value comes from oauth socket provider
        /// </summary>
        string Id { get; }
        /// <summary>
        /// Client secret, we only support authentication flow that doesn't use secret
        /// </summary>
        string ClientSecret { get; }
        /// <summary>
        /// Authentication server provides scopes that are readable new line seperated list.
        /// Use http://oauth.net for reference
        /// </summary>
        string[]? Scopes { get; }
    }
}
