/*
 * Records which properties of a space differ, one flag per property, as a value type whose flags
 * all start false. IsFull is true only when all twenty-one flags are set and HasSome when at least
 * one is, so a default instance has neither.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;

namespace TORLENIX.RevitConnector.Models.Import;

public struct SpaceChangeColumns
{
    public bool ChangedName { get; set; }
    /// <summary>
    /// One flag covers both location and area, so a change to either sets it.
    /// </summary>
    public bool ChangedLocationOrArea { get; set; }
    public bool ChangedSupplyFlow { get; set; }
    public bool ChangedReturnFlow { get; set; }
    public bool ChangedHeatingPower { get; set; }
    public bool ChangedCoolingPower { get; set; }
    public bool ChangedSupplyServiceArea { get; set; }
    public bool ChangedReturnServiceArea { get; set; }
    public bool ChangedHeatingServiceArea { get; set; }
    public bool ChangedCoolingServiceArea { get; set; }
    public bool ChangedNumberOfPeople { get; set; }
    public bool ChangedSpaceType { get; set; }
    public bool ChangedHeatingTemperature { get; set; }
    public bool ChangedCoolingTemperature { get; set; }
    public bool ChangedComments { get; set; }
    public bool ChangedEstimatedLoad { get; set; }
    public bool ChangedEstimatedLoadStandby { get; set; }
    public bool ChangedEstimatedLoadUps { get; set; }
    public bool ChangedMainServiceArea { get; set; }
    public bool ChangedStandbyServiceArea { get; set; }
    public bool ChangedUpsServiceArea { get; set; }

    /// <summary>
    /// A new flag must be added both here and to HasSome, or neither property will take it into
    /// account.
    /// </summary>
    public bool IsFull =>
        ChangedName
        && ChangedLocationOrArea
        && ChangedSupplyFlow
        && ChangedReturnFlow
        && ChangedHeatingPower
        && ChangedCoolingPower
        && ChangedSupplyServiceArea
        && ChangedReturnServiceArea
        && ChangedHeatingServiceArea
        && ChangedCoolingServiceArea
        && ChangedNumberOfPeople
        && ChangedSpaceType
        && ChangedHeatingTemperature
        && ChangedCoolingTemperature
        && ChangedComments
        && ChangedEstimatedLoad
        && ChangedEstimatedLoadStandby
        && ChangedEstimatedLoadUps
        && ChangedMainServiceArea
        && ChangedStandbyServiceArea
        && ChangedUpsServiceArea
        ;

    public bool HasSome =>
        ChangedName
        || ChangedLocationOrArea
        || ChangedSupplyFlow
        || ChangedReturnFlow
        || ChangedHeatingPower
        || ChangedCoolingPower
        || ChangedSupplyServiceArea
        || ChangedReturnServiceArea
        || ChangedHeatingServiceArea
        || ChangedCoolingServiceArea
        || ChangedNumberOfPeople
        || ChangedSpaceType
        || ChangedHeatingTemperature
        || ChangedCoolingTemperature
        || ChangedComments
        || ChangedEstimatedLoad
        || ChangedEstimatedLoadStandby
        || ChangedEstimatedLoadUps
        || ChangedMainServiceArea
        || ChangedStandbyServiceArea
        || ChangedUpsServiceArea
        ;
}
