/*
 * Overall outcome of an OperationResult.
 */
namespace TORLENIX.QuariLia.Common.Utils
{
    public enum OperationResultCode
    {
        Success,
        SuccessWithWarnings,
        Failed,
    }
}
