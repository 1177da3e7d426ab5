/*
 * Severity of a result message. ResultMessage knows only Info, Warning and Error, so the other
 * names the callers use stand for one of those three.
 */
namespace TORLENIX.QuariLia.Common.Utils
{
    public enum ResultType
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Success = Info,
        CloseWarning = Warning,
        MC3Warning = Warning,
        Failed = Error,
        FatalError = Error,
        MC3Error = Error,
        Severity1 = Error,
    }
}
