/*
 * Building structure model of the MC3 API: walls, beams, columns, curtain walls, roofs, slabs,
 * stairs and the unconnected window and door openings, each placed on a storey with a geometry
 * definition that refers to advanced geometry definitions by id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;

namespace TORLENIX.QuariLia.ApiClient.Model.Structures
{
    /// <summary>
    /// Common base of the building structure entities. The constructor fixes EntityType per
    /// subclass. Geometry can come as a GeometryDefinition of references, one
    /// AdvancedGeometryDefinition, a list of them, or any mix, each omitted when null.
    /// </summary>
    public abstract class StructureEntity : IMC3Entity
    {
        /// <summary>
        /// Protected, so only subclasses create structure entities, each with its own type string.
        /// </summary>
        protected StructureEntity(string entityType) => EntityType = entityType;

        public string EntityId { get; set; }
        public string EntityType { get; set; }
        public string StoreyId { get; set; }
        public Position Position { get; set; }
        public GeometryDefinition GeometryDefinition { get; set; }
        /// <summary>
        /// Declared as the base type, so the TriangleMesh or faceted brep subclass members are
        /// reachable only if a subclass instance is what gets assigned here.
        /// </summary>
        public AdvancedGeometryDefinition AdvancedGeometryDefinition { get; set; }
        public List<AdvancedGeometryDefinition> AdvancedGeometryDefinitions { get; set; }
    }

    public class McWall : StructureEntity
    {
        public McWall() : base("mcWall") { }
    }

    public class McBeam : StructureEntity
    {
        public McBeam() : base("mcBeam") { }
    }

    public class McColumn : StructureEntity
    {
        public McColumn() : base("mcColumn") { }
    }

    public class McCurtainWall : StructureEntity
    {
        public McCurtainWall() : base("mcCurtainWall") { }
    }

    public class McRoof : StructureEntity
    {
        public McRoof() : base("mcRoof") { }
    }

    public class McSlab : StructureEntity
    {
        public McSlab() : base("mcSlab") { }
    }

    public class McStair : StructureEntity
    {
        public McStair() : base("mcStair") { }
    }

    /// <summary>
    /// Shared base of unconnected windows and doors, which differ only in type string. It adds
    /// opening dimensions to the structure members.
    /// </summary>
    public abstract class McUnconnectedOpening : StructureEntity
    {
        protected McUnconnectedOpening(string entityType) : base(entityType) { }
        public Dimensions Dimensions { get; set; }
    }

    public class McUnconnectedWindow : McUnconnectedOpening
    {
        public McUnconnectedWindow() : base("mcWindow") { }
    }

    public class McUnconnectedDoor : McUnconnectedOpening
    {
        public McUnconnectedDoor() : base("mcDoor") { }
    }

    /// <summary>
    /// Width, Height and Thickness are non-nullable doubles, so an opening always sends all three,
    /// as 0 when unset.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Dimensions
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double Thickness { get; set; }
    }
}
