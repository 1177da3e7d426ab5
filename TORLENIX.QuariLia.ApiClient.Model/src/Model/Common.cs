/*
 * Common model of the MC3 API: the entity interface, properties and property sets, storeys, spaces,
 * the model header, and the request/response bodies of the REST calls. JSON names are camelCase;
 * every entity carries its entityType so a read list can be built back into its concrete classes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.QuariLia.ApiClient.Model.Common
{
    /// <summary>
    /// Json.NET also reads this attribute from implemented interfaces, so entity classes without a
    /// JsonObject attribute of their own, such as McBuildingStorey and McSpace, still get camelCase
    /// member names.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public interface IMC3Entity
    {
        string EntityId { get; set; }
        /// <summary>
        /// Each entity class here starts this at a fixed type name, so an entity built with new
        /// already carries its type.
        /// </summary>
        string EntityType { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class McProperty
    {
        public string Id { get; set; }
        /// <summary>
        /// Holds the raw value as Json.NET read it into an object: numbers come as long or double,
        /// text as string, and nested objects or arrays as JToken. GetValue turns it into the
        /// wanted type.
        /// </summary>
        public object V { get; set; }

        /// <summary>
        /// Tries three routes in order: V is already T; V is a JToken, converted with ToObject;
        /// otherwise Convert.ChangeType to T, or to the underlying type of a nullable T. Example: V
        /// is the long 3 and T is double?. Neither test matches, so ChangeType gives the double
        /// 3.0, which unboxes into double?. A null V reaches ChangeType and throws for a value
        /// type, and so does text that does not parse; GetPropertyValue checks for null before
        /// calling.
        /// </summary>
        public T GetValue<T>()
        {
            // For a nullable T this also matches a boxed value of the underlying type, for example
            // a boxed double when T is double?.
            if (V is T value)
            {
                return value;
            }
            if (V is JToken token)
            {
                return token.ToObject<T>();
            }
            // InvariantCulture makes text such as "2.5" parse with a dot as the decimal separator,
            // whatever the machine culture.
            return (T)Convert.ChangeType(V, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class McPropertySet
    {
        public string PSetId { get; set; }
        public string DcId { get; set; }
        public string Desc { get; set; }
        public string Sts { get; set; }
        /// <summary>
        /// May be null, and its entries may be null; GetPropertyValue handles both.
        /// </summary>
        public List<McProperty> Props { get; set; }

        /// <summary>
        /// Finds the first property whose Id equals propId, ignoring case, and converts its value
        /// with GetValue. A null list, no match or a null value gives default(T). Example: Props
        /// holds {id: "Area", v: 12} and propId is "area"; the Id matches, V is the long 12, and
        /// GetPropertyValue&lt;double&gt; returns 12.0.
        /// </summary>
        public T GetPropertyValue<T>(string propId)
        {
            // Comparing with == true turns the null from a null entry or a null Id into no match.
            var prop = Props?.FirstOrDefault(p => p?.Id?.Equals(propId, StringComparison.OrdinalIgnoreCase) == true);
            return prop?.V == null ? default : prop.GetValue<T>();
        }
    }

    // Object form of a service object's unitProps; the JSON keys are the unit property ids.
    public class UnitProperties
    {
        /// <summary>
        /// UnitProperties has no naming attribute, so its JsonProperty attributes fix every key
        /// exactly. The values are nullable, so a key missing from unitProps stays null rather than
        /// reading as 0.
        /// </summary>
        [JsonProperty("D_mm")] public double? Diameter_mm { get; set; }
        [JsonProperty("H_mm")] public double? Height_mm { get; set; }
        [JsonProperty("L_mm")] public double? Length_mm { get; set; }
        [JsonProperty("W_mm")] public double? Width_mm { get; set; }
        [JsonProperty("weight_kg")] public double? Weight { get; set; }
        [JsonProperty("mntAreaBack_mm")] public double? MaintenaceAreaBack_mm { get; set; }
        [JsonProperty("mntAreaBtm_mm")] public double? MaintenaceAreaBtm_mm { get; set; }
        [JsonProperty("mntAreaFront_mm")] public double? MaintenaceAreaFront_mm { get; set; }
        [JsonProperty("mntAreaLeft_mm")] public double? MaintenaceAreaLeft_mm { get; set; }
        [JsonProperty("mntAreaRight_mm")] public double? MaintenaceAreaRight_mm { get; set; }
        [JsonProperty("mntAreaTop_mm")] public double? MaintenaceAreaTop_mm { get; set; }
        [JsonProperty("unitSeriesName")] public string UnitSeriesName { get; set; }
        [JsonProperty("unitSizeName")] public string UnitSizeName { get; set; }
    }

    public class McBuildingStorey : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcBuildingStorey";
        public string EntityName { get; set; }
        public string IfcGuid { get; set; }
        public double RoomHeightM { get; set; }
        public GmPoint Position { get; set; }
    }

    public class McSpace : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcSpace";
        public string StoreyId { get; set; }
        public List<Gm2dPoint> BorderPts { get; set; }
        public List<List<Gm2dPoint>> BorderHoles { get; set; }
        public Gm2dPoint TxtPos { get; set; }
        public double HeightMm { get; set; }
        public double LevelOffsetMm { get; set; }
        /// <summary>
        /// Read single values from these sets through McPropertySet.GetPropertyValue.
        /// </summary>
        public List<McPropertySet> Psets { get; set; }
        public List<string> Comments { get; set; }
    }

    public class McSpaceDefinition : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcSpaceDef";
    }

    public class McModelHdr : IMC3Entity
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; } = "mcModelHdr";
        public string Name { get; set; }
        public List<string> ServiceIds { get; set; }
        public McModelRef ArcInfo { get; set; }
    }

    // Reference from a model header to another design model (ArcInfo: the architectural model).
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class McModelRef
    {
        public string EntityId { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Subscription
    {
        public string EntityId { get; set; }
        public string EntityType { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class User
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ProjectInfo
    {
        public string EntityId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SubscriptionId { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TeamInfo
    {
        public string TeamId { get; set; }
        public string DisciplineId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Adds no members and inherits TeamInfo's camelCase attribute, so both types serialize alike.
    /// </summary>
    public class Team : TeamInfo
    {
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DesignModel
    {
        public string EntityId { get; set; }
        public string Name { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DesignModelInfo
    {
        public string DmId { get; set; }
        public string Name { get; set; }
        public string TeamId { get; set; }
        public string DcId { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Revision
    {
        public int RevisionNumber { get; set; }
        public string Description { get; set; }
        public bool IsPublic { get; set; }
        public string User { get; set; }
        public string Timestamp { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ImportInfo
    {
        public string EntityId { get; set; }
        public string OriginalFileName { get; set; }
        public string Status { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ContainerHeader
    {
        public string EntityId { get; set; }
        public string Name { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Container
    {
        public string EntityId { get; set; }
        public string ContainerType { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class EntityTypeSummary
    {
        /// <summary>
        /// Counts that the JSON leaves out read as 0.
        /// </summary>
        public int WallCount { get; set; }
        public int WindowCount { get; set; }
        public int DoorCount { get; set; }
        public int ColumnCount { get; set; }
        public int CurtainWallCount { get; set; }
        public int SpaceCount { get; set; }
        public int StoreyCount { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SingleUpsertRequest
    {
        /// <summary>
        /// Passes null for all three element lists, so they stay null until they are set through
        /// the properties.
        /// </summary>
        public SingleUpsertRequest(string revisionDescription, bool isPublic, string user)
            : this(null, null, null, revisionDescription, isPublic, user)
        {
        }

        /// <summary>
        /// Json.NET builds a request it reads through this constructor, matching parameters to JSON
        /// keys by name. ToList copies each non-null sequence into a new List; a null sequence
        /// stays null.
        /// </summary>
        [JsonConstructor]
        public SingleUpsertRequest(IEnumerable<object> insertedElements, IEnumerable<object> upsertedElements, IEnumerable<object> deletedElements, string revisionDescription, bool isPublic, string user)
        {
            InsertedElements = insertedElements?.ToList();
            UpsertedElements = upsertedElements?.ToList();
            DeletedElements = deletedElements?.ToList();
            RevisionDescription = revisionDescription;
            IsPublic = isPublic;
            User = user;
        }

        /// <summary>
        /// Typed as object, so Json.NET writes each element by its runtime type.
        /// </summary>
        public List<object> InsertedElements { get; set; }
        public List<object> UpsertedElements { get; set; }
        public List<object> DeletedElements { get; set; }
        public string RevisionDescription { get; set; }
        public bool IsPublic { get; set; }
        public string User { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SingleUpsertResponse
    {
        /// <summary>
        /// Counts in the response; any the JSON leaves out read as 0.
        /// </summary>
        public int Inserted { get; set; }
        public int Updated { get; set; }
        public int Deleted { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DeleteRequest
    {
        /// <summary>
        /// Stores the given list itself, not a copy, unlike SingleUpsertRequest.
        /// </summary>
        public DeleteRequest(List<string> entityTypes) => EntityTypes = entityTypes;
        public List<string> EntityTypes { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpsertRequest
    {
        /// <summary>
        /// The items are declared as IMC3Entity, but Json.NET writes each one by its runtime type,
        /// so every property of the concrete class goes out, EntityType among them.
        /// </summary>
        public UpsertRequest(List<IMC3Entity> entities) => Entities = entities;
        public List<IMC3Entity> Entities { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpdateRequest
    {
        public UpdateRequest(List<object> entities) => Entities = entities;
        public List<object> Entities { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpdateContainerRequest
    {
        public UpdateContainerRequest(List<McBuildingStorey> storeys) => Storeys = storeys;
        public List<McBuildingStorey> Storeys { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TransactionRequest
    {
        /// <summary>
        /// The parameter order is description, user, isPublic, while SingleUpsertRequest takes
        /// description, isPublic, user.
        /// </summary>
        public TransactionRequest(string revisionDescription, string user, bool isPublic)
        {
            RevisionDescription = revisionDescription;
            User = user;
            IsPublic = isPublic;
        }

        public string RevisionDescription { get; set; }
        public string User { get; set; }
        public bool IsPublic { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TransactionStatusResponse
    {
        public string TransactionId { get; set; }
        public string Status { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TransactionAbortResponse
    {
        public string TransactionId { get; set; }
        public bool Aborted { get; set; }
    }
}
