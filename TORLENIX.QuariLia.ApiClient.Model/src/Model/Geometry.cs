/*
 * Geometry model of the MC3 API: points, positions, colours, geometry definitions referenced by
 * entities, and the dimensions of MEP parts. Lengths are millimetres.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TORLENIX.QuariLia.ApiClient.Model.Geometry
{
    /// <summary>
    /// Serialized with camelCase names, so X, Y and Z appear in JSON as x, y and z. The same type
    /// carries both points and direction vectors; see Position.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class GmPoint
    {
        /// <summary>
        /// Json.NET uses a public parameterless constructor when there is one, so deserialization
        /// builds an empty point and then fills X, Y and Z through the setters.
        /// </summary>
        public GmPoint()
        {
        }

        public GmPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Gm2dPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Position
    {
        /// <summary>
        /// Point, Direction and UpDirection all use GmPoint, so a direction is stored as a
        /// point-shaped vector and nothing here normalizes it.
        /// </summary>
        public GmPoint Point { get; set; }
        public GmPoint Direction { get; set; }
        public GmPoint UpDirection { get; set; }
        /// <summary>
        /// Nullable so that the client's NullValueHandling.Ignore leaves it out of the JSON when no
        /// angle is set.
        /// </summary>
        public double? AngleInXyPlane { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Rgb
    {
        /// <summary>
        /// R, G and B are ints while A is a double; no range is enforced on any of them.
        /// </summary>
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
        public double A { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class AdvancedGeometryDefinition
    {
        public string EntityId { get; set; }
        public Rgb Rgb { get; set; }
    }

    public class TriangleMesh : AdvancedGeometryDefinition
    {
        /// <summary>
        /// Coordinates are kept as one flat list of doubles rather than GmPoint objects; Indexes
        /// holds plain ints.
        /// </summary>
        public List<double> Points { get; set; }
        public List<int> Indexes { get; set; }
    }

    public class FacetedBrepGeometryDefinition : AdvancedGeometryDefinition
    {
        public List<double> Points { get; set; }
        /// <summary>
        /// Faces nests int lists three deep, next to the same flat Points list used by
        /// TriangleMesh.
        /// </summary>
        public List<List<List<int>>> Faces { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ExtrusionGeometry
    {
        /// <summary>
        /// The outline is a flat list of doubles, and Height is a single extrusion height.
        /// </summary>
        public List<double> Polygon { get; set; }
        public double Height { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class GeometryReference
    {
        public string Id { get; set; }
        public Rgb Rgb { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class GeometryDefinition
    {
        /// <summary>
        /// Holds one GeometryReference, a list of references and a colour, each optional and
        /// dropped from JSON when null.
        /// </summary>
        public GeometryReference GeometryReference { get; set; }
        public List<GeometryReference> GeometryReferences { get; set; }
        public Rgb Rgb { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CurtainGridPartGeometry
    {
        public AdvancedGeometryDefinition GeometryDefinition { get; set; }
        public bool IsPanel { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class BoundingBoxGeometry
    {
        /// <summary>
        /// Axis-aligned extents as six plain doubles; nothing checks that each Min is at most its
        /// Max.
        /// </summary>
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class VolumeGeometryDefinition
    {
        public BoundingBoxGeometry BoundingBox { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class FittingDimensions
    {
        /// <summary>
        /// Angle, Length, Crw and Crd are non-nullable, so they are always written (0 when unset).
        /// CenterRadius, dY and dZ are nullable and are omitted when null.
        /// </summary>
        public double Angle { get; set; }
        public double Length { get; set; }
        public double Crw { get; set; }
        public double Crd { get; set; }
        public double? CenterRadius { get; set; }
        public double? dY { get; set; }
        public double? dZ { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class PartDimensions
    {
        /// <summary>
        /// Both members are nullable, so a part with no known length or flex flag sends neither
        /// key.
        /// </summary>
        public double? Length { get; set; }
        public bool? IsFlex { get; set; }
    }
}
