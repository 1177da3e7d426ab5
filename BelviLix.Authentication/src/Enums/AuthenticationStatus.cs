namespace BelviLix.Authentication.Enums
{
    /// <summary>
    /// Represents possible authentication states of an authentication object
    /// </summary>
    public enum AuthenticationStatus
    {
        /// <summary>
        /// None is the default value (0), so an uninitialised status reads as None.
        /// </summary>
        None,
        Expired,
        Failed,
        Refreshing,
        Authenticated
    }
}
