using Autodesk.Revit.DB;
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Models.Revit;

namespace TORLENIX.RevitConnector.Utils
{

    /// <summary>
    /// Utility class for retrieving Revit-related elements.
    /// </summary>
    public static class RevitUtils
    {

        /// <summary>
        /// Retrieves all linked Revit documents from the given document.
        /// </summary>
        /// <param name="document">Document</param>
        /// <returns>List of Document</returns>
        public static List<Document> GetLinkedDocuments(Document document)
        {
            using FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document);
            // Links that are unloaded return a null document and are dropped. One link document
            // loaded through several instances can appear more than once.
            var list = filteredElementCollector.OfClass(typeof(RevitLinkInstance)).OfType<RevitLinkInstance>()
                .Select(l => l.GetLinkDocument()).Where(doc => doc != null).ToList();
            return list;
        }


        /// <summary>
        /// Retrieves all Revit link instances from the given document.
        /// </summary>
        /// <param name="document">Document</param>
        /// <returns>List of RevitLinkInstance</returns>
        public static List<RevitLinkInstance> GetRevitLinkInstances(Document document)
        {
            using FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document);
            var list = filteredElementCollector.OfClass(typeof(RevitLinkInstance)).OfType<RevitLinkInstance>()
                .ToList();
            return list;
        }

        /// <summary>
        /// Retrieves all phases in the document.
        /// </summary>
        /// <param name="document">Document</param>
        /// <returns>List of Phases</returns>
        public static List<Phase> GetPhases(Document document)
        {
            using FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document);
            var list = filteredElementCollector.OfClass(typeof(Phase)).OfType<Phase>()
                .ToList();
            return list;
        }

        /// <summary>
        /// Retrieves the main Revit window handle.
        /// </summary>
        /// <returns>Native integer</returns>
        public static nint GetRevitMainWindowHandle()
        {
            // This needs RevitConnector.Instance and its UiApp to be initialised.
            return RevitConnector.Instance.UiApp.MainWindowHandle;
        }

        /// <summary>
        /// Extracts color and opacity from an element's geometry
        /// </summary>
        /// <param name="geometryElement"></param>
        /// <param name="document"></param>
        /// <returns></returns>
        public static Rgb? GetElementColorAndOpacity(GeometryElement geometryElement, Document document)
        {
            // The first material with a colour wins, in geometry order. Elements with several
            // materials report only that first one.
            foreach (var geomObj in geometryElement)
            {
                var material = GetMaterialFromGeometryObject(geomObj, document);
                var color = material?.Color;
                if (color != null)
                {
                    return new Rgb()
                    {
                        R = color.Red,
                        G = color.Green,
                        B = color.Blue,
                        A = (100 - material.Transparency) / 100.0
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts a material from a given geometry object
        /// </summary>
        /// <param name="geomObj">Geometry object</param>
        /// <param name="document">Document</param>
        /// <returns>Material</returns>
        private static Material GetMaterialFromGeometryObject(GeometryObject geomObj, Document document)
        {
            // Instances are searched recursively through nested geometry. Curves, meshes and
            // similar objects give null.
            return geomObj switch
            {
                GeometryInstance instance => instance.GetInstanceGeometry()
                    .Select(instObj => GetMaterialFromGeometryObject(instObj, document))
                    .FirstOrDefault(m => m != null),
                Solid solid => solid.Faces.OfType<Face>()
                    .Select(face => document.GetElement(face.MaterialElementId) as Material)
                    .FirstOrDefault(m => m != null),
                _ => null
            };
        }

        public static string GetElementExportId(Element element)
        {
            // The export ID is stable across sessions and is formatted as an IFC GlobalId.
            return GlobalId.Format(ExportUtils.GetExportId(element.Document, element.Id));
        }

        /// <summary>
        /// Ensures that a workplane exists in a Revit View. If not, creates one based on the View GenLevel.
        /// </summary>
        /// <param name="view">View</param>
        /// <returns>True if workplane exists or was created, false otherwise</returns>
        /// <exception cref="ArgumentException">View is null</exception>
        public static bool EnsureWorkplane(View view)
        {
            if (view is null)
            {
                throw new ArgumentException("view is null");
            }
            if (view.SketchPlane != null)
            {
                return true;
            }
            Level viewLevel = view.GenLevel;
            // Views without an associated level, such as sections and 3D views, return null for
            // GenLevel and so cannot get a plane here.
            if (viewLevel is null || viewLevel.Id == null)
            {
                return false;
            }
            SketchPlane skPlane = SketchPlane.Create(view.Document, viewLevel.Id);
            if (skPlane is null)
            {
                return false;
            }
            view.SketchPlane = skPlane;
            return true;
        }

    }
}
