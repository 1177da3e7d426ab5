using System.Linq;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Internal.Extensions
{
    internal static class ClientExtensions
    {
        public static string GetScopesString(this IClient client, string separator = " ")
        {
            // Counts greater than 1 take this branch. Null Scopes do not, because null > 1
            // is false, so they fall through to the empty-string case.
            if (client.Scopes?.Count() > 1)
            {
                // Joins all scopes with the separator, for example ["openid","profile"] becomes
                // "openid profile".
                return client.Scopes?.Aggregate(
                    (string aggregated, string next) => aggregated + separator + next
                )!;
            }
            else
            {
                if (!(client.Scopes?.Any() ?? false))
                {
                    return string.Empty;
                }
                else
                {
                    return client.Scopes![0];
                }
            }
        }
    }
}
