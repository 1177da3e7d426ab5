using System.Collections.Generic;
using System.Security.Claims;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Internal.Interfaces
{
    /// <summary>
    /// Claim value service whose claims can be replaced
    /// </summary>
    internal interface IClaimContainerService : IClaimValueService
    {
        void SetClaims(IEnumerable<Claim> claims);
    }
}
