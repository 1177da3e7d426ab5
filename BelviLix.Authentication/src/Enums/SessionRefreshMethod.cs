namespace BelviLix.Authentication.Enums
{
    public enum SessionRefreshMethod
    {
        /// <summary>
        /// No session refresh is used, session has to be done manually by user
        /// </summary>
        None,
        /// <summary>
        /// Session is done by using iframe, iframe listens messages form within the iframe.
        /// Keycloak iframe operates on the same window as the parent window.
        /// </summary>
        Implicit,
        /// <summary>
        /// Session refresh is based on OAuth code grant
        /// Refresh token is used and no iframe or additional window is opened
        /// </summary>
        Explicit,
        /// <summary>
        /// No refresh by the timer; the stored session is restored on the next sign in
        /// </summary>
        RestoreSession
    }
}
