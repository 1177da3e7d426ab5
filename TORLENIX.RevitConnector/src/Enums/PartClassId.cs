/*
 * Numeric part class codes grouped by value range: 101–213 for duct parts and devices, 301–333 and
 * 1300–1303 for pipe, 351–371 for sewer, 401–422, 501–510, 601–654, 701–736 for tray and conduit,
 * and 750–852. Every member has an explicit value, so reordering lines keeps the numbers, but
 * editing a value changes the code it maps to.
 */
namespace TORLENIX.RevitConnector.Enums;

public enum PartClassId
{

    /// <summary>
    /// pcNone is -1, below pcUnknown, which is 0 and is the enum's default value.
    /// </summary>
    pcNone = -1,
    
    pcUnknown = 0,

    /// <summary>
    /// Codes 10–13 sit outside every grouped range.
    /// </summary>
    pcRoot = 10,
    pcConnectionNode = 11,
    pceConnectionNode = 12,
    pcConnectionNodeLink = 13,
    
    /* Duct and duct fitting classes
     */

    pcdDuct = 101,
    pcdElbow = 102,
    pcdUnion = 103,
    pcdReducer = 104,
    pcdPlug = 105,
    pcdTbranch = 106,
    pcdXbranch = 107,
    pcdTap = 108,
    pcdTransition = 109,
    pcdYbranch = 110,
    pcdSpart = 111,
    pcdNbranch = 112,

    /// <summary>
    /// Elbows by angle use 120–124, separate from the generic pcdElbow at 102.
    /// </summary>
    pcdElbow15 = 120,
    pcdElbow30 = 121,
    pcdElbow45 = 122,
    pcdElbow60 = 123,
    pcdElbow90 = 124,

    pcdDistributionBox = 130,

    pcdAirSupplyDevice = 201,
    pcdAirExctractDevice = 202,
    pcdAirFlowDamper = 203,
    pcdAirFireDamper = 204,
    pcdAirSoundDamper = 205,
    pcdAirOtherComponent = 206,
    pcdAirOutdoorSupplyDevice = 207,
    pcdAirOutdoorExhaustDevice = 208,
    pcdOtherPart = 209,
    pcdFan = 210,
    pcdCleaningCover = 211,
    pcdManifold = 212,
    pcdDuctSeries = 213,
    /* Pipe Classes*/
    pcpHeatRadiator = 301,
    pcpWaterRadiator = 302,
    pcpRadiatorValve = 303,
    pcpZoneValve = 304,
    pcpStopValve = 305,
    pcpOtherValve = 306,
    pcpOtherComponent = 307,
    pcpOtherDevice = 308,
    pcpWaterPoint = 309,
    pcpSprinkler = 310,
    pcpTank = 311,
    pcpRevitDevice = 312,
    pcpRevitComponent = 313,
    pcpReturnPoint = 314,
    pcpWaterHeater = 315,
    pcpFloorHeating = 316,
    pcpSubStation = 317,
    pcpManifold = 318,
    pcpPump = 319,
    pcpThreewayValve = 320,

    /// <summary>
    /// These four are numbered 1300–1303, outside the 300 range, although they are listed among the
    /// pipe components.
    /// </summary>
    pcpGasValve = 1300,
    pcpMixingValve = 1301,
    pcpRadiatorCoupling = 1302,
    pcpVenturiValve = 1303,

    /// <summary>
    /// Pipe segment and fitting codes continue from 321, directly after pcpThreewayValve at 320.
    /// </summary>
    pcpPipe = 321,
    pcpElbow = 322,
    pcpUnion = 323,
    pcpReducer = 324,
    pcpPlug = 325,
    pcpTbranch = 326,
    pcpXbranch = 327,
    pcpTap = 328,
    pcpFlange = 329,
    pcpShuntStation = 330,
    pcpYbranch = 331,
    pcpNbranch = 332,
    pcpPipeSeries = 333,
    /* sewer*/
    pcsSewerPoint = 351,
    pcsSewerComponent = 352,
    pcsOtherDevice = 353,

    pcsPipe = 361,
    pcsElbow = 362,
    pcsUnion = 363,
    pcsReducer = 364,
    pcsPlug = 365,
    pcsTbranch = 366,
    pcsXbranch = 367,
    pcsTap = 368,
    pcsYbranch = 369,
    pcsNbranch = 370,
    pcsPipeSeries = 371,
    /* HVAC Unit */
    pcxCoolingBeam = 401,
    pcxFanCoilUnit = 402,

    /// <summary>
    /// Codes 421–422 follow the HVAC unit codes at 401–402.
    /// </summary>
    pcgasDevice = 421,
    pcgasComponent = 422,

    /* electrical parts*/
    pceConnectionBox = 501,
    pceSocket = 502,
    pceSwitch = 503,
    pceLuminaire = 504,
    pceHeater = 505,
    pceEquipment = 506,
    pceOtherDevice = 507,
    pceSwitchboard = 508,
    pceCombinationBox = 509,
    pceBackBox = 510,

    /* low current system */
    pctMainUnits = 601,
    pctSubUnits = 602,
    pctSockets = 603,
    pctDevices = 604,
    pctAudioVideo = 605,
    pctSignal = 606,
    pctFireAlarm = 607,
    pctSecurity = 608,
    pctOthers = 609,

    /// <summary>
    /// Codes 650–654 are listed with the low current group but use their own range.
    /// </summary>
    pcbaSubStation = 650,
    pcbaController = 651,
    pcbaProbe = 652,
    pcbaActuator = 653,
    pcbaOther = 654,

    /* cable tray*/
    pcrTraySegment = 701,
    pcrTrayBend = 702,
    pcrTrayReducer = 703,
    pcrTrayTBranch = 704,
    pcrTrayXBranch = 705,
    pcrTrayUnion = 706,
    pcrTrayVerticalBend = 707,
    /* conduit*/
    pccConduitSegment = 731,
    pccConduitBend = 732,
    pccConduitReducer = 733,
    pccConduitTBranch = 734,
    pccConduitXBranch = 735,
    pccConduitUnion = 736,

    /*common building */
    pcgOthers = 750,
    pcgSupportAndHanger = 751,
    pcgInsulation = 752,
    pcgFireSeal = 753,

    /// <summary>
    /// Codes 801–805 are separate from the building codes at 750–753.
    /// </summary>
    pcvInstCodes = 801,
    pcvRITextGroups = 802,
    pcvRITextFormats = 803,
    pcvInstCodesPiping = 804,
    pcvInstCodesVentilation = 805,

    pcSprinklerDesignArea = 851,
    pcProvisionOfVoid = 852
}
