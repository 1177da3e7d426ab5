/*
 * Assigns solid-colour materials to element parameters and reads an element's dominant material
 * colour. SetColorMaterial builds a material name from the colour string and optional
 * transparency. It resolves that name through a per-instance cache, then either creates the
 * material or finds an existing one, and writes its id into the named parameter. GetColor walks
 * the element's fine-detail geometry, sums face areas per material, and turns the material with
 * the largest total into an Rgb whose alpha comes from the material's transparency.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Revit;
using TORLENIX.RevitConnector.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.Revit
{
    public class RevitMaterialService : IRevitMaterialService
    {
        /// <summary>
        /// Maps generated material names to their ids. Entries are added only after a material is
        /// created or found and are never removed, so later calls with the same name skip all
        /// document lookups.
        /// </summary>
        private Dictionary<string, ElementId> _materialsCache = new Dictionary<string, ElementId>();
        /// <summary>
        /// Returns false when an input is missing, the parameter does not exist, no material id is
        /// resolved, or any exception is thrown; returns true only after the parameter write.
        /// </summary>
        public bool SetColorMaterial(Element element, string materialParameterName, string colorStr, int? transparency = null)
        {
            if (element == null || string.IsNullOrEmpty(materialParameterName) || string.IsNullOrEmpty(colorStr))
                return false;
            if (element.LookupParameter(materialParameterName) == null)
                return false;
            try
            {
                // Example: colorStr "#FF8000" with transparency 40 gives
                // MC_Early_Color_#FF8000_40. Without transparency the suffix is left off, so the
                // two cases give distinct materials.
                var materialName = $"MC_Early_Color_{colorStr}" + (transparency.HasValue ? $"_{transparency}" : string.Empty);
                ElementId materialId = null;

                if (!_materialsCache.TryGetValue(materialName, out materialId))
                {
                    // A unique name means no material of that name exists yet, so one is created
                    // and styled; otherwise the existing material is looked up rather than
                    // changed.
                    if (Material.IsNameUnique(element.Document, materialName))
                    {
                        materialId = Material.Create(element.Document, materialName);
                        if (materialId != null && materialId != ElementId.InvalidElementId)
                        {
                            var material = element.Document.GetElement(materialId) as Material;
                            if (material == null)
                                return false;
                            var oldColor = System.Drawing.ColorTranslator.FromHtml(colorStr);
                            // The colour fields are set only when the parsed colour is not empty;
                            // otherwise the new material keeps its defaults but is still cached
                            // and assigned.
                            if (!oldColor.IsEmpty)
                            {
                                var color = new Color(oldColor.R, oldColor.G, oldColor.B);
                                material.MaterialClass = "MC Early";
                                material.Color = color;
                                material.SurfaceForegroundPatternColor = color;
                                material.CutForegroundPatternColor = color;
                                // A null transparency becomes 0, a fully opaque material.
                                material.Transparency = transparency ?? 0;
                            }
                        }
                    }
                    else
                    {
                        var collectorExisting = new FilteredElementCollector(element.Document);
                        // The name match ignores case; FirstOrDefault gives null when nothing
                        // matches, and the next check turns that into false.
                        materialId = collectorExisting.OfClass(typeof(Material)).Cast<Material>().Where(x => x.Name.Equals(materialName, StringComparison.OrdinalIgnoreCase))
                            .Select(x => x.Id).FirstOrDefault();
                    }
                    if (materialId == null || materialId == ElementId.InvalidElementId)
                        return false;
                    // Only valid ids reach the cache, so a failed lookup is retried on the next
                    // call.
                    _materialsCache[materialName] = materialId;
                }

                RevitParameterUtils.SetElementIdParameter(element, materialParameterName, materialId);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public Rgb GetColor(Element element)
        {
            var mat = GetMaterialWithLargestArea(element);
            var color = mat?.Color;
            // Alpha maps transparency 0–100 to 1.0–0.0, e.g. transparency 25 gives A = 0.75; a
            // null material or colour gives a null result.
            if (color is not null)
                return new Rgb()
                {
                    R = color.Red,
                    G = color.Green,
                    B = color.Blue,
                    A = (100.0 - mat.Transparency) / 100.0
                };
            else
                return null;
        }
        private Material GetMaterialWithLargestArea(Element element)
        {
            // Face areas are grouped by material id and summed, and the first Material of each
            // group is kept as that group's representative.
            var info = element.GetGeometryWithFineDetailLevel()
                .SelectMany(geomObject => GetMaterialsAndAreasFromGeometryObject(geomObject, element.Document))
                .GroupBy(info => info.MaterialId)
                .ToDictionary(info => info.Key, info => new { AreaSum = info.Sum(x => x.Area), Material = info.First().Material });

            if (!info.Any())
                return null;

            // The largest summed area wins, e.g. a material with faces totalling 12 is chosen over
            // one totalling 5.
            return info.OrderByDescending(x => x.Value.AreaSum).First().Value.Material;
        }

        private static List<MaterialAreaInfo> GetMaterialsAndAreasFromGeometryObject(GeometryObject geomObj, Document document)
        {
            var infoList = new List<MaterialAreaInfo>();

            // Geometry instances are expanded recursively into their instance geometry, so nested
            // geometry is counted. Only solids contribute faces, and faces whose material id does
            // not resolve to a Material are skipped.
            if (geomObj is GeometryInstance geomInstance)
            {
                var instances = geomInstance.GetInstanceGeometry();
                foreach (var obj in instances)
                {
                    var objInfo = GetMaterialsAndAreasFromGeometryObject(obj, document);
                    infoList.AddRange(objInfo);
                }
            }
            else if (geomObj is Solid solid)
            {
                foreach (Face face in solid.Faces)
                {
                    if (document.GetElement(face.MaterialElementId) is Material material)
                    {
                        infoList.Add(new MaterialAreaInfo()
                        {
                            Material = material,
                            Area = face.Area.ConvertFromInternalUnitsVolumeM2(),
                            MaterialId = material.Id.Value
                        });
                    }
                }
            }
            return infoList;
        }
    }
}
