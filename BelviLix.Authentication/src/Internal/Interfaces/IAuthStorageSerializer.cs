using BelviLix.Authentication.Models;

namespace BelviLix.Authentication.Internal.Interfaces
{
    /// <summary>
    /// Turns session information into a string and back
    /// </summary>
    internal interface IAuthStorageSerializer
    {
        string Serialize(AuthSessionInfo session);
        AuthSessionInfo Deserialize(string sessionStr);
    }
}
