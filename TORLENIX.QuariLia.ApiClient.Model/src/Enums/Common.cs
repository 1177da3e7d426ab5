/*
 * Function ids (fncId) of the service objects the connector reads; they pick the concrete class of
 * an mcServiceUnit entity.
 */
namespace TORLENIX.QuariLia.ApiClient.Enums.Common
{
    public enum ServiceFunctionId
    {
        SU_AHU,
        SU_HUNIT,
        SU_CUNIT,
        SU_COM,
        SU_SWB,
        SP_ZONE,
        RT_ROOT,
        BS_ROOT
    }
}
