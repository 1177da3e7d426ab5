using System;
using System.Collections.Generic;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Export;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Models.Geometry;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.Comparers;
using Autodesk.Revit.DB;

namespace TORLENIX.RevitConnector.Services.Geometry;

/// <summary>
/// Converts solid faces to millimetre triangle meshes and reuses an equal mesh already built for
/// the same structure type, so repeated elements share one instance.
/// </summary>
public class SolidTriangulatorService(ISettingsService settingsService) : ISolidTriangulatorService
{
    /// <summary>
    /// Cache keyed by structure type; grows for the service's lifetime and is not synchronised, so
    /// calls are expected on one thread.
    /// </summary>
    private readonly Dictionary<StructureType, List<TriangleMesh>> _structureTypeMeshes = new();

    private List<TriangulationResult> Triangulate(Solid solid)
    {
        // Falls back to 1 when the accuracy setting is absent; the same setting and default are
        // read in TriangulateWithTransforms.
        var tolerance = settingsService.GetDoubleSetting(ExportSetting.TriangulateAccuracy) ?? 1;
        
        var triangulationResults = new List<TriangulationResult>();
        foreach (var face in solid.Faces.Cast<Face>())
        {
            var mesh = face.Triangulate(tolerance);
            if (mesh == null)
            {
                continue;
            }
            
            var vertices = mesh.Vertices
                .Select(x => RevitUnitUtils.ConvertToPointInMm(x, 2))
                .ToArray();
            // ToDictionary throws on duplicate keys, so two mesh vertices that round to the same
            // millimetre point (2 decimals) would fail here.
            var verticeIndexes = vertices.Select((v, i) => (v, i)).ToDictionary(x => x.v, x => x.i);
            var triangleIndexes = new List<int>();
            for (var i = 0; i < mesh.NumTriangles; i++)
            {
                var triangle = mesh.get_Triangle(i);
                // Each triangle corner is mapped back to the nearest rounded vertex by full scan,
                // costing vertices × triangles × 3 distance checks per face.
                Enumerable.Range(0, 3).ToList().ForEach(index =>
                {
                    var vertex = RevitUnitUtils.ConvertToPointInMm(triangle.get_Vertex(index), 2);
                    var indexValue = verticeIndexes
                        .OrderBy(x => x.Key.DistanceTo(vertex))
                        .First().Value;
                    triangleIndexes.Add(indexValue);
                });
            }
            triangulationResults.Add(new TriangulationResult
            {
                Vertices = vertices,
                TriangleIndices = triangleIndexes.ToArray()
            });
        }

        return triangulationResults;
    }
    
    public TriangleMesh GetTriangleMesh(FamilyInstance familyInstance, StructureType structureType, bool localCoordinates, bool subtractMinZ = false)
    {
        var geometry = familyInstance.GetGeometryWithFineDetailLevel();
        var (vertices, triangleIndices) = GetTriangulationGeometry(geometry, localCoordinates,
            familyInstance.GetTotalTransform());
        
        if (localCoordinates)
        {
            // Empty geometry gives minZ 0, so the shift leaves nothing to move instead of Min
            // throwing.
            var minZ = vertices.Any() ? vertices.Min(x => x.Z) : 0;
            if (subtractMinZ)
            {
                vertices = vertices.Select(x => x.WithZ(x.Z - minZ)).ToList();
            }
        }
        else
        {
            // The global branch produced world millimetre points; they are brought into the
            // instance's frame here so meshes of identical elements placed differently can match
            // in the cache.
            vertices = vertices.TransformGlobalToLocalCoordinatesWithTransform(familyInstance.GetTotalTransform());
        }

        var triangleMesh = RevitGeometryUtils.CreateTriangleMesh(vertices, triangleIndices);
        var comparer = new XyzNearnessEqualityComparer();
        // A cached mesh matches only if vertices are near-equal in order and the index lists are
        // identical; the same shape listed in another vertex order is stored as a new mesh.
        var matchingTriangleMesh = _structureTypeMeshes.TryGetValue(structureType, out var meshes) ? 
            meshes.FirstOrDefault(x =>
                x.GetTriangleMeshCoordinatesAsVertices().SequenceEqual(
                    triangleMesh.GetTriangleMeshCoordinatesAsVertices(), comparer
                ) && x.Indexes.SequenceEqual(triangleMesh.Indexes)) : null;
        // Returning the cached instance means callers of equal geometry receive the same object.
        if (matchingTriangleMesh is not null)
        {
            return matchingTriangleMesh;
        }

        if (!_structureTypeMeshes.ContainsKey(structureType))
        {
            _structureTypeMeshes[structureType] = new List<TriangleMesh>();
        }

        _structureTypeMeshes[structureType].Add(triangleMesh);
        
        return triangleMesh;
    }
    
    public (List<XYZ> Vertices, List<int> Indices) GetTriangulationGeometry(GeometryElement geometry)
    {
        List<XYZ> vertices = new();
        List<int> triangleIndices = new();

        var solids = geometry.SelectMany(RevitGeometryUtils.GetSolids).ToList();
        foreach (var solid in solids)
        {
            var triangulationResults = Triangulate(solid);
            triangulationResults.ForEach(x =>
            {
                // Indices of each face are offset by the vertex count before its vertices are
                // appended, e.g. a second face after 4 vertices turns index 0 into 4.
                var indexBase = vertices.Count;
                triangleIndices.AddRange(x.TriangleIndices.Select(i => i + indexBase));
                vertices.AddRange(x.Vertices);
            });
        }

        return (vertices, triangleIndices);
    }
    
    /**
     * Returns triangulation data of provided GeometryElement in selected coordinates with given Transform.
     * If Transform is null transformation will be calculated by Symbol Instances in provided GeometryElement.
     * The returned triangleIndices are in counter-clockwise winding order for front-facing triangles.
     * 
     * Notes:
     * - Triangle data will be returned in millimeters by default
     * - Symbol Instance Geometry does not contain any information about Style TransformMatrix or UpDirection 
    */
    public (List<XYZ> Vertices, List<int> Indices) GetTriangulationGeometry(GeometryElement geometry, bool localCoordinates, Transform? totalTransform = null)
    {
        // Recursion starts from the identity transform; with no totalTransform, the first nested
        // instance's transform becomes the local reference frame.
        var (vertices, triangleIndices) = TriangulateGeometryInstance(geometry, Transform.Identity, totalTransform, localCoordinates);
        return (vertices, triangleIndices);
    }

    /**
     * Returns the triangulated geometry of given geometryElement in local coordinates using the provided or calculated transform.
     * The transform will be updated when processing each Instance with new Symbol Geometry.
     * The highestTransform will be used to convert the global face coordinates to local.
     *
     * Since each Instance has their own local point of origin the actual vertices and indices have to be calculated recursively and only
     * then they will have a global relation to each other.
    */
    private (List<XYZ> vertices, List<int> triangleIndices) TriangulateGeometryInstance(
        GeometryElement geometryElement,
        Transform transform,
        Transform? highestTransform,
        bool localCoordinates
    )
    {
        var allVertices = new List<XYZ>();
        var allTriangleIndices = new List<int>();
        foreach (var geometryObject in geometryElement)
        {
            if (geometryObject is GeometryInstance geometryInstance)
            {
                // Transforms compose down the nesting, so a solid two instances deep is placed by
                // parent × child.
                var saveInstanceTransform = geometryInstance.Transform;
                var newTransform =
                    transform.Multiply(saveInstanceTransform); // Calculate new transform for current Instance
                // Only the first instance met fixes highestTransform; later sibling instances are
                // converted relative to that same frame.
                if (highestTransform == null)
                {
                    highestTransform = newTransform;
                }
                var geometries = geometryInstance.GetSymbolGeometry();
                var (vertices, triangleIndices) = TriangulateGeometryInstance(geometries, newTransform, highestTransform, localCoordinates);
                var nestedIndexBase = allVertices.Count;
                allVertices.AddRange(vertices);
                allTriangleIndices.AddRange(triangleIndices.Select(i => i + nestedIndexBase));
            }
            else if (geometryObject is Solid solid)
            {
                var triangulationResult = TriangulateWithTransforms(solid, transform, highestTransform ?? transform, localCoordinates);
                triangulationResult.ForEach(triangulationResult =>
                {
                    // Offset taken before adding vertices, so indices from each face point into
                    // its own block of allVertices.
                    var indexBase = allVertices.Count;
                    allVertices.AddRange(triangulationResult.Vertices);
                    allTriangleIndices.AddRange(triangulationResult.TriangleIndices.Select(i => i + indexBase));
                });
            }
        }

        return (allVertices, allTriangleIndices);
    }

    private XYZ GetLocalOrGlobalPointFromFacePointInMm(XYZ localVertex, Transform transform, Transform highestTransform, bool localCoordinates)
    {
        var globalVertex =
            transform.OfPoint(localVertex); // Transform vertex coordinates to belong to instance containing it
        // Inverse of the reference transform maps the world point into that element's local frame.
        var localVertexToHighest = highestTransform.Inverse.OfPoint(globalVertex);
        // No rounding precision is passed here, unlike Triangulate, which rounds to 2 decimals.
        var vertex = RevitUnitUtils.ConvertToPointInMm(localCoordinates ? localVertexToHighest : globalVertex);

        return vertex;
    }
    
    /**
     * Functions similarly to Triangulate(solid) but will be returning indexes in counter-clockwise
     * winding order for front-facing triangles and maps the vertices to millimeters
     */
    private List<TriangulationResult> TriangulateWithTransforms(Solid solid, Transform transform, Transform highestTransform, bool localCoordinates)
    {
        var tolerance = settingsService.GetDoubleSetting(ExportSetting.TriangulateAccuracy) ?? 1;
        
        var triangulationResults = new List<TriangulationResult>();
        foreach (var face in solid.Faces.Cast<Face>())
        {
            // Faces the API cannot triangulate are skipped, so the result may cover only part of
            // the solid.
            var mesh = face.Triangulate(tolerance);
            if (mesh == null)
            {
                continue;
            }
            
            var vertices = mesh.Vertices
                .Select(x => GetLocalOrGlobalPointFromFacePointInMm(x, transform, highestTransform, localCoordinates))
                .ToArray();
            var triangleIndexes = new List<int>();
            
            // Process triangles in counter-clockwise order
            for (var i = 0; i < mesh.NumTriangles; i++)
            {
                var triangle = mesh.get_Triangle(i);
                
                Enumerable.Range(0, 3).ToList().ForEach(index =>
                {
                    // Use the triangle's vertex index directly - it's already in counter-clockwise order
                    var originalIndex = (int)triangle.get_Index(index);
                    triangleIndexes.Add(originalIndex);
                });
            }
            
            triangulationResults.Add(new TriangulationResult
            {
                Vertices = vertices,
                TriangleIndices = triangleIndexes.ToArray()
            });
        }

        return triangulationResults;
    }
}
