/*
 * Space column kinds with fixed numbers 0 to 20, where eColNone is 0, the enum's default value.
 */
namespace TORLENIX.RevitConnector.UI.ViewModels
{
    /// <summary>
    /// Enumerator for space column types.
    /// </summary>
    public enum SpaceColumnType
    {
        eColNone = 0,
        eColArea = 1,
        eColSupplyFlow = 2,
        eColReturnFlow = 3,
        eColHeatingPower = 4,
        eColCoolingPower = 5,
        eColSupplyServiceArea = 6,
        eColReturnServiceArea = 7,
        eColHeatingServiceArea = 8,
        eColCoolingServiceArea = 9,
        eColPeople = 10,
        eColSpaceType = 11,
        eColHeatingTemperature = 12,
        eColCoolingTemperature = 13,
        eColComments = 14,
        /// <summary>
        /// Values 15 to 17 are further service areas, placed after the earlier ones at 6 to 9
        /// rather than beside them.
        /// </summary>
        eColMainServiceArea = 15,
        eColStandbyServiceArea = 16,
        eColUpsServiceArea = 17,
        eColEstimatedLoad = 18,
        eColEstimatedLoadStandby = 19,
        eColEstimatedLoadUps = 20
    }
}
