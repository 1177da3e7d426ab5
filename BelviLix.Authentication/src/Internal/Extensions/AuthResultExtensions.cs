/*
 * Formats a result's error code and description as two lines, with a colon after the code.
 */
using System;
using BelviLix.Authentication.Internal.Interfaces;

namespace BelviLix.Authentication.Internal.Extensions
{
    internal static class AuthResultExtensions
    {
        public static string ErrorStatus(this IAuthResult res)
        {
            return res.Error + ":" + Environment.NewLine + res.ErrorDescription;
        }
    }
}
