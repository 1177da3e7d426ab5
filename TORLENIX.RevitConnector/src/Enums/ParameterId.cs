/*
 * Holds fixed shared-parameter GUIDs so that code can find a parameter on an element by its GUID,
 * which does not depend on the parameter's display name. Each value is built once when the class
 * is first used. Changing a GUID here means elements that carry the old GUID are no longer found.
 */
namespace TORLENIX.RevitConnector.Enums;

/// <summary>
/// GUIDs of the shared parameters the connector reads and writes. The first group is defined in
/// TORLENIX_Revit_Connector_Parameters.txt; the rest are read from families that carry them.
/// </summary>
public static class ParameterId
{
    /// <summary>
    /// Guid cannot be a const, so each field is static readonly. The space type is read as a string
    /// and compared with the imported space type, ignoring case.
    /// </summary>
    public static readonly Guid SpaceType = new("984a8ebc-5933-5227-9469-12c04e4604dd");
    /// <summary>
    /// Supply and return service areas are compared only when ventilation properties are included,
    /// ignoring case.
    /// </summary>
    public static readonly Guid ServiceAreaSupplyAir = new("963b4219-7e56-5814-8516-b8b02b9a6858");
    public static readonly Guid ServiceAreaReturnAir = new("8b49231d-91cf-5e11-9dce-b9c62507d6f0");
    /// <summary>
    /// Heating and cooling service areas are compared, ignoring case, only when piping properties
    /// are included.
    /// </summary>
    public static readonly Guid ServiceAreaHeating = new("7391b20d-f94f-51fa-833b-3dc4705e0a91");
    public static readonly Guid ServiceAreaCooling = new("b186966a-25c8-55c0-8126-e04da883739a");
    public static readonly Guid ServiceAreaElecMain = new("2420f8a6-bcac-5259-a308-8614a516e2b9");
    public static readonly Guid ServiceAreaElecStandby = new("b154b11a-a99d-580b-a700-9f52b9b6f10e");
    public static readonly Guid ServiceAreaElecUps = new("2261b16c-c0ab-59a8-bdbf-42cfe49c4b9f");
    /// <summary>
    /// Both design temperatures are read in Celsius and compared, with a tolerance of 1e-4, only
    /// when energy properties are included.
    /// </summary>
    public static readonly Guid DesignTemperatureHeating = new("ed32ad50-a83a-5f61-ae64-e849aff0d936");
    public static readonly Guid DesignTemperatureCooling = new("5a5bfc83-6357-5c4d-9b74-744a78ff04e3");
    public static readonly Guid EstimatedLoad = new("c1db3a6c-653c-5788-8033-c5dd2eb943ca");
    public static readonly Guid EstimatedLoadStandby = new("bb21f4d0-6919-5fbb-ba7d-4e0914ce4ce5");
    public static readonly Guid EstimatedLoadUps = new("6dc4baa7-05ae-55d0-8892-1f53553e0ce5");
    public static readonly Guid Description = new("2db57994-1499-5154-b3f5-852b646f3940");
    public static readonly Guid UserCode = new("5877d161-a914-5c97-b502-c4ffbd3c7b4d");
    public static readonly Guid Weight = new("fc6043cd-ad74-5eea-9cca-5f145cec5a33");
    public static readonly Guid WidthInstance = new("c86b96a9-5cb7-5dce-9ce9-f6b9ebacccb6");
    public static readonly Guid HeightInstance = new("0fe29109-ef40-58b6-9bee-5d87ad70c80b");
    public static readonly Guid LengthInstance = new("3688e99e-7161-583c-a699-a834283f2532");
    public static readonly Guid DiameterInstance = new("b1d5ff21-5c7c-5c54-96a5-65f491339f87");
    public static readonly Guid ActivePower = new("6a979d44-5a11-5c8e-a01a-dbac7dd3c874");
    public static readonly Guid PanelCode = new("87a7cf10-2098-560e-b252-c47c2f05f60a");
    public static readonly Guid PowerSystemType = new("71d8ab4d-778c-5ac5-8962-0164ef8e0fbd");
    public static readonly Guid ProtectiveDeviceRating = new("4f082a1f-c301-575f-bdc6-cda9e58b1f46");
    public static readonly Guid CableDescription = new("38558df8-5b90-56b9-8d66-65359d5cc2ab");
    public static readonly Guid MC3Guid = new("65a6e7d0-75ae-5fd1-9670-d343c64d85f1");

    /// <summary>
    /// Fields from here on belong to the second group of GUIDs; they are separate values from
    /// similarly named fields above, such as Weight and ProductCode.
    /// </summary>
    public static readonly Guid WeightInstance = new("e2c8ba71-b094-53db-9033-47c8ad2183fd");
    public static readonly Guid ProductCodeInstance = new("5e1153e6-d056-5d24-8e5a-deba8e53a865");
    public static readonly Guid ProductCode = new("1f5e0d0d-4890-53c2-885c-58e1afecdf9a");
    public static readonly Guid MaterialName = new("f6d813bc-e2d6-56e7-bb51-b0a9a4d9605a");
    public static readonly Guid MaterialCode = new("c11a3f9f-b79a-5c06-b2b7-b6610d5957cd");
    public static readonly Guid InsulationCode = new("bd808814-543f-5427-912f-3692675d0179");
    public static readonly Guid VentilationFlow = new("f470892f-f534-59cf-9a8b-a42c110cfc6b");
    public static readonly Guid VentilationPressureDrop = new("bb93b504-28f7-5144-b629-c3dce2a9cc43");
    public static readonly Guid PipingPower = new("ef88d850-5e18-5e91-8cad-36212e739bac");
    public static readonly Guid CoolingPower = new("a465f368-7f15-579c-920d-90a08799c2f1");
    public static readonly Guid NatClassCode = new("5bf2d116-f624-5495-95fe-4e98bd37f1e3");
    public static readonly Guid NatClassGroup = new("2ae9a068-8f94-5840-8998-b611b53c6ca6");
    public static readonly Guid NatClassSubgroup = new("0670e732-82eb-5b22-af6a-8b4fbf954fab");
    public static readonly Guid NatClassDescription = new("c95229f8-d201-53c2-b413-ef7b067892a5");
    public static readonly Guid NatClassAbbreviation = new("9e8db38d-c47e-588d-b0c9-ee2c625d8cfa");
}
