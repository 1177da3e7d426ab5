/*
 * Maps the integer log level from settings onto a Serilog event level, where higher numbers let
 * more detailed messages through.
 */
using Serilog.Events;
using BelviLix.Authentication.Interfaces;

namespace BelviLix.Authentication.Internal.Extensions
{
    internal static class SettingsExtensions
    {
        /// <summary>
        /// Converts standard log level
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static LogEventLevel GetSerilogLevel(this ISettings settings)
        {
            // 0 is Fatal, counting up to 5 for Verbose. Any other value, such as -1 or 6, falls
            // back to Warning, the same as 2.
            switch (settings.LogLevel)
            {
                case 0:
                    return LogEventLevel.Fatal;
                case 1:
                    return LogEventLevel.Error;
                case 2:
                    return LogEventLevel.Warning;
                case 3:
                    return LogEventLevel.Information;
                case 4:
                    return LogEventLevel.Debug;
                case 5:
                    return LogEventLevel.Verbose;
                default:
                    return LogEventLevel.Warning;
            }
        }
    }
}
