using System;
using System.Threading.Tasks;

namespace BelviLix.Authentication.Internal.Interfaces
{
    /// <summary>
    /// Answers the browser's callback request
    /// </summary>
    internal interface IRespondent : IDisposable
    {
        Task ResponseAsync(string content);
    }
}
