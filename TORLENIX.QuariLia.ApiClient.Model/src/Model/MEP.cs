/*
 * MEP model of the MC3 API: exported MEP elements (segments, fittings, components, terminals,
 * devices, networks) with their ports, product and insulation data, and the service objects read
 * back (units, areas, switchboards, risers) with their services. Each class presets its entityType
 * and service objects their fncId. Service objects keep explicit JSON names because
 * McServiceObjectConverter writes the JsonProperty name of each member.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.QuariLia.ApiClient.Model.MEP
{
    /// <summary>
    /// Common base of the exported MEP entities. Each concrete subclass passes its fixed entity
    /// type string to the constructor. EntityType keeps a public setter, so a value read from JSON
    /// replaces the preset one.
    /// </summary>
    public abstract class MEPEntity : IMC3Entity
    {
        /// <summary>
        /// Protected, so only subclasses can create an entity, and each one must choose its type
        /// string.
        /// </summary>
        protected MEPEntity(string entityType) => EntityType = entityType;

        public string EntityId { get; set; }
        public string EntityType { get; set; }
        public string StoreyId { get; set; }
        public string NetworkId { get; set; }
        public string UniqueId { get; set; }
        public string FamilyUniqueId { get; set; }
        public Position Position { get; set; }
        public List<ConnectionPort> Ports { get; set; }
        public ProductData ProductData { get; set; }
    }

    public class McVentSegment : MEPEntity
    {
        public McVentSegment() : base("mcVentSeg") { }
        public string OwnerId { get; set; }
        public string ServiceTypeId { get; set; }
        public InsulationData InsulationData { get; set; }
        public PartDimensions Dimensions { get; set; }
    }

    public class McVentFitting : MEPEntity
    {
        public McVentFitting() : base("mcVentFit") { }
        public string OwnerId { get; set; }
        public string ServiceTypeId { get; set; }
        /// <summary>
        /// The explicit JsonProperty overrides camelCase naming, so this member is written and read
        /// as fncId rather than a name derived from the property.
        /// </summary>
        [JsonProperty("fncId")] public string ServiceFuctionId { get; set; }
        public InsulationData InsulationData { get; set; }
        public FittingDimensions Dimensions { get; set; }
    }

    public class McVentComponent : MEPEntity
    {
        public McVentComponent() : base("mcVentCom") { }
        [JsonProperty("fncId")] public string ServiceFuctionId { get; set; }
        public VolumeGeometryDefinition Geometry { get; set; }
        public InsulationData InsulationData { get; set; }
    }

    public class McVentTerminal : MEPEntity
    {
        public McVentTerminal() : base("mcVentTrm") { }
        public string SpaceId { get; set; }
        [JsonProperty("fncId")] public string ServiceFuctionId { get; set; }
        public VolumeGeometryDefinition Geometry { get; set; }
    }

    public class McAhu : MEPEntity
    {
        public McAhu() : base("mcAHU") { }
        [JsonProperty("fncId")] public string ServiceFuctionId { get; set; }
        /// <summary>
        /// Fans lists the unit's fans, each with its own service type, air flow and pressure rise.
        /// </summary>
        public List<AirFan> Fans { get; set; }
        public VolumeGeometryDefinition Geometry { get; set; }
    }

    /// <summary>
    /// Shared base of McClimateBeam and McFanCoilUnit. It adds a function id, volume geometry and
    /// heating and cooling power to the MEP base.
    /// </summary>
    public abstract class McMultiSystemDeviceBase : MEPEntity
    {
        protected McMultiSystemDeviceBase(string entityType) : base(entityType) { }
        [JsonProperty("fncId")] public string ServiceFuctionId { get; set; }
        public VolumeGeometryDefinition Geometry { get; set; }
        public PerformanceData PerformanceData { get; set; }
    }

    public class McClimateBeam : McMultiSystemDeviceBase
    {
        public McClimateBeam() : base("mcClimateBeam") { }
    }

    public class McFanCoilUnit : McMultiSystemDeviceBase
    {
        public McFanCoilUnit() : base("mcFCU") { }
    }

    public class McPipeSegment : MEPEntity
    {
        public McPipeSegment() : base("mcPipeSeg") { }
        /// <summary>
        /// The protected constructor lets McDrainageSegment keep all pipe segment members while
        /// passing its own type string.
        /// </summary>
        protected McPipeSegment(string entityType) : base(entityType) { }
        public string ServiceTypeId { get; set; }
        public PartDimensions Dimensions { get; set; }
        public InsulationData InsulationData { get; set; }
    }

    public class McDrainageSegment : McPipeSegment
    {
        public McDrainageSegment() : base("mcDrgeSeg") { }
    }

    public class McPipeFitting : MEPEntity
    {
        public McPipeFitting() : base("mcPipeFit") { }
        /// <summary>
        /// Lets McPipeManifold and McDrainageFitting reuse the pipe fitting members under their own
        /// type strings.
        /// </summary>
        protected McPipeFitting(string entityType) : base(entityType) { }
        public string ServiceTypeId { get; set; }
        [JsonProperty("fncId")] public string ServiceFuctionId { get; set; }
        public FittingDimensions Dimensions { get; set; }
        public InsulationData InsulationData { get; set; }
    }

    public class McPipeManifold : McPipeFitting
    {
        public McPipeManifold() : base("mcPipeMfd") { }
    }

    public class McDrainageFitting : McPipeFitting
    {
        public McDrainageFitting() : base("mcDrgeFit") { }
    }

    public class McPipeComponent : MEPEntity
    {
        public McPipeComponent() : base("mcPipeCom") { }
        /// <summary>
        /// Lets McDrainageComponent reuse the pipe component members under its own type string.
        /// </summary>
        protected McPipeComponent(string entityType) : base(entityType) { }
        public string ServiceTypeId { get; set; }
        [JsonProperty("fncId")] public string ServiceFuctionId { get; set; }
        public VolumeGeometryDefinition Geometry { get; set; }
        public InsulationData InsulationData { get; set; }
    }

    public class McDrainageComponent : McPipeComponent
    {
        public McDrainageComponent() : base("mcDrgeCom") { }
    }

    /// <summary>
    /// Base of the pipe, HCU, shunt and drainage terminals. It carries a SpaceId as well as a
    /// function id and volume geometry.
    /// </summary>
    public abstract class McTerminalBase : MEPEntity
    {
        protected McTerminalBase(string entityType) : base(entityType) { }
        public string SpaceId { get; set; }
        [JsonProperty("fncId")] public string ServiceFuctionId { get; set; }
        public VolumeGeometryDefinition Geometry { get; set; }
    }

    public class McPipeTerminal : McTerminalBase
    {
        public McPipeTerminal() : base("mcPipeTrm") { }
    }

    public class McPipeHCU : McTerminalBase
    {
        public McPipeHCU() : base("mcHCU") { }
    }

    public class McPipeShunt : McTerminalBase
    {
        public McPipeShunt() : base("mcPipeShunt") { }
    }

    public class McDrainageTerminal : McTerminalBase
    {
        public McDrainageTerminal() : base("mcDrgeTrm") { }
    }

    /// <summary>
    /// Implements IMC3Entity directly rather than through MEPEntity, so it has only an id, type and
    /// name. The initializer presets the type, and deserialization can overwrite it.
    /// </summary>
    public class McVentNetwork : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcVentNetwork";
        public string EntityName { get; set; }
    }

    public class McPipeNetwork : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcPipeNetwork";
        public string EntityName { get; set; }
    }

    public class McDrainageNetwork : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcDrgeNetwork";
        public string EntityName { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConnectionPort
    {
        public Position Position { get; set; }
        public PortSize Size { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class PortSize
    {
        public double? Diameter { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
        /// <summary>
        /// A port counts as round whenever Diameter has a value, even if width and height are also
        /// set. Both flags are JsonIgnore, so they are never sent or read.
        /// </summary>
        [JsonIgnore] public bool IsRound => Diameter.HasValue;
        /// <summary>
        /// For example, {width 200, height 100} is rectangular, {diameter 100, width 200, height
        /// 100} is round only, and {width 200} alone is neither.
        /// </summary>
        [JsonIgnore] public bool IsRectangular => !IsRound && Width.HasValue && Height.HasValue;
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class InsulationData
    {
        public string Code { get; set; }
        /// <summary>
        /// A plain double, so it is always written, as 0 when unset.
        /// </summary>
        public double Thickness { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ProductData
    {
        public string FamilyCode { get; set; }
        public string FamilyId { get; set; }
        public string Manufacturer { get; set; }
        public string MaterialCode { get; set; }
        public string MaterialName { get; set; }
        /// <summary>
        /// Under camelCase this becomes permaLink, while ProductDataResponse.Permalink becomes
        /// permalink, so the two are different JSON keys.
        /// </summary>
        public string PermaLink { get; set; }
        public string ProductCode { get; set; }
        public string ProductId { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Nullable, so an unknown weight is left out rather than sent as 0.
        /// </summary>
        public double? Weight { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ProductDataResponse
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; }
        public string FamilyCode { get; set; }
        public string Permalink { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpsertProductsResponse
    {
        /// <summary>
        /// Holds one entry per product record the server reports as updated, each with the entity
        /// id, type, family code and permalink.
        /// </summary>
        public List<ProductDataResponse> UpdatedProductData { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class AirFan
    {
        public string ServiceTypeId { get; set; }
        /// <summary>
        /// AirFlow and TotalPressureRise are non-nullable doubles, so each fan always sends both.
        /// </summary>
        public double AirFlow { get; set; }
        public double TotalPressureRise { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class PerformanceData
    {
        /// <summary>
        /// Nullable, so a device can report only one of the two powers.
        /// </summary>
        public double? CoolingPower { get; set; }
        public double? HeatingPower { get; set; }
    }

    // Service objects: entityType mcServiceUnit, the kind given by fncId.
    public class McServiceObject : IMC3Entity
    {
        [JsonProperty("entityId")] public string EntityId { get; set; }
        /// <summary>
        /// Preset to mcServiceUnit. Subclasses change only FunctionId, so every service object
        /// keeps this entity type unless JSON replaces it.
        /// </summary>
        [JsonProperty("entityType")] public string EntityType { get; set; } = "mcServiceUnit";
        [JsonProperty("fncId")] public string FunctionId { get; set; }
        [JsonProperty("entityName")] public string EntityName { get; set; }
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("storeyId")] public string StoreyId { get; set; }
        [JsonProperty("position")] public Position Position { get; set; }
        [JsonProperty("fillColor")] public string FillColor { get; set; }
        [JsonProperty("services")] public List<Service> Services { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is not null after construction. Because
        /// NullValueHandling.Ignore skips only nulls, an empty list is still written as [].
        /// </summary>
        [JsonProperty("unitProps")] public List<McProperty> UnitProps { get; set; } = new List<McProperty>();
        /// <summary>
        /// JsonIgnore keeps this out of JSON in both directions; it is filled and read only in
        /// memory.
        /// </summary>
        [JsonIgnore] public UnitProperties UnitProperties { get; set; }
    }

    public class McServiceAhu : McServiceObject
    {
        /// <summary>
        /// Json.NET runs this constructor before setting properties, so a fncId present in the
        /// incoming JSON replaces SU_AHU.
        /// </summary>
        public McServiceAhu() => FunctionId = "SU_AHU";
    }

    public class McServiceHeatingUnit : McServiceObject
    {
        public McServiceHeatingUnit() => FunctionId = "SU_HUNIT";
    }

    public class McServiceCoolingUnit : McServiceObject
    {
        public McServiceCoolingUnit() => FunctionId = "SU_CUNIT";
    }

    public class McServiceComponent : McServiceObject
    {
        public McServiceComponent() => FunctionId = "SU_COM";
    }

    // A component of an electrical design model (its services are ELEC_* services).
    public class McServiceElecComponent : McServiceComponent
    {
    }

    public class McServiceSwitchboard : McServiceObject
    {
        public McServiceSwitchboard() => FunctionId = "SU_SWB";
    }

    public class McServiceArea : McServiceObject
    {
        public McServiceArea() => FunctionId = "SP_ZONE";
        /// <summary>
        /// The only member service areas add to the base service object.
        /// </summary>
        [JsonProperty("hostUnitId")] public string HostUnitId { get; set; }
    }

    // Riser or busbar root (fncId RT_ROOT / BS_ROOT).
    public class McRiser : McServiceObject
    {
    }

    public class McServiceRoute : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcSrvRoute";
        public string StoreyId { get; set; }
        /// <summary>
        /// The route is described as a list of parts, each with start and end points, a normal and
        /// a size.
        /// </summary>
        public List<ServiceNetworkPart> Parts { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ServiceNetworkPart
    {
        /// <summary>
        /// Id is a plain int and is always written, as 0 if unset. The neighbour ids are nullable
        /// and are left out when null.
        /// </summary>
        public int Id { get; set; }
        public int? StartNeighbourId { get; set; }
        public int? EndNeighbourId { get; set; }
        public GmPoint StartPoint { get; set; }
        public GmPoint EndPoint { get; set; }
        public GmPoint Normal { get; set; }
        public PortSize Size { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Service
    {
        public string ServiceId { get; set; }
        public string HostUnitId { get; set; }
        public string SizeSeriesId { get; set; }
        public string SizeId { get; set; }
        public string InsulationSeriesId { get; set; }
        public PortSize Size { get; set; }
        public ServicePosition Position { get; set; }
        /// <summary>
        /// Position holds a single placement, and PositionArray can hold several, each with its own
        /// SubId.
        /// </summary>
        public List<ServicePosition> PositionArray { get; set; }
        /// <summary>
        /// Both property lists start empty and are written as [] rather than left out. ServiceProps
        /// and SumProp hold typed values beside them.
        /// </summary>
        public List<McProperty> SumProperties { get; set; } = new List<McProperty>();
        public List<McProperty> ServiceProperties { get; set; } = new List<McProperty>();
        public ServiceProps ServiceProps { get; set; }
        public ServiceSumProp SumProp { get; set; }
    }

    public class ServicePosition : Position
    {
        /// <summary>
        /// Adds SubId to the inherited point, directions and angle.
        /// </summary>
        public string SubId { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ServiceProps
    {
        public string SeriesName { get; set; }
        public string InsulationSeriesName { get; set; }
        /// <summary>
        /// Under camelCase this is written as insulationThickness_mm; the underscore is kept.
        /// </summary>
        public double? InsulationThickness_mm { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ServiceSumProp
    {
        /// <summary>
        /// Nullable, so a service without a summed air flow sends an empty sumProp object.
        /// </summary>
        public double? AirFlow { get; set; }
    }

    /// <summary>
    /// Stands alone as an entity with only an id, type and name. Segments refer to it through
    /// SeriesId.
    /// </summary>
    public class McCableTraySeries : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcCableTraySeries";
        public string EntityName { get; set; }
    }

    /// <summary>
    /// Implements IMC3Entity directly, so it lacks the network, product and insulation members of
    /// MEPEntity but has its own SeriesId and part dimensions.
    /// </summary>
    public class McCableTraySegment : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcCableTraySeg";
        public string StoreyId { get; set; }
        public string SeriesId { get; set; }
        public Position Position { get; set; }
        public List<ConnectionPort> Ports { get; set; }
        public PartDimensions Dimensions { get; set; }
    }
}
