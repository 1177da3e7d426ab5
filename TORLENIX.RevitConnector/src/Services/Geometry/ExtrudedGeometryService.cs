/*
 * Reads the extrusions inside a family's own document and turns each sketch profile into a flat
 * polygon in millimetres with an extrusion height. Results are cached per family id for the life
 * of the service, so later instances of the same family reuse the first result. The family
 * document opened with EditFamily is closed without saving on both the cached path and the fresh
 * path. Missing or non-editable families yield an empty list.
 */
using TORLENIX.QuariLia.ApiClient.Model.Geometry;
using TORLENIX.RevitConnector.Interfaces.Geometry;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.Comparers;

namespace TORLENIX.RevitConnector.Services.Geometry
{
    public class ExtrudedGeometryService : IExtrudedGeometryService
    {
        /// <summary>
        /// Keyed by the family element id. Entries are only added and never removed, so a family's
        /// geometry is read once per service instance.
        /// </summary>
        private readonly Dictionary<long, List<ExtrusionGeometry>> _extrusionGeometries = [];

        public List<ExtrusionGeometry> ExtractAsExtrudedGeometries(FamilyInstance familyInstance, Document document)
        {
            if (familyInstance.Symbol?.Family is not Family family || !family.IsEditable || document.EditFamily(familyInstance.Symbol.Family) is not Document familyDocument)
            {
                return [];
            }

            // The cache lookup comes after EditFamily has already opened the family document, so
            // that document must still be closed before returning the cached list.
            if (_extrusionGeometries.TryGetValue(familyInstance.Symbol.Family.Id.Value, out List<ExtrusionGeometry> existingExtrusionGeometries))
            {
                familyDocument.Close(false);
                return existingExtrusionGeometries;
            }

            using FilteredElementCollector collector = new FilteredElementCollector(familyDocument);
            List<Extrusion> elements = [.. collector.OfClass(typeof(Extrusion)).Cast<Extrusion>()];

            List<ExtrusionGeometry> extrusionGeometries = [.. elements.SelectMany(GetExtrusionGeometries).Where(extrusion => extrusion != null)];
            _extrusionGeometries.Add(familyInstance.Symbol.Family.Id.Value, extrusionGeometries);
            familyDocument.Close(false);

            return extrusionGeometries;
        }

        private List<ExtrusionGeometry> GetExtrusionGeometries(Extrusion extrusion)
        {
            // Each CurveArray in the sketch profile becomes one ExtrusionGeometry. A sketch with
            // no profiles contributes nothing.
            List<CurveArray> profiles = [.. extrusion.Sketch.Profile.Cast<CurveArray>()];
            if (!profiles.Any())
            {
                return [];
            }

            List<ExtrusionGeometry> extrusionGeometries = [.. profiles.Select(profile => GetExtrusionGeometryForProfile(extrusion, profile))];
            return [.. extrusionGeometries];
        }

        private static ExtrusionGeometry GetExtrusionGeometryForProfile(Extrusion extrusion, CurveArray profile)
        {
            List<XYZ> points = [];
            foreach (Curve curve in profile)
            {
                // Each curve is tessellated into points, and each point is converted to
                // millimetres. Consecutive curves can share an endpoint, so the list can contain
                // repeated points.
                points.AddRange(curve.Tessellate().Select(point => point.ConvertToPointInMm(2)));
            }

            // Removing repeats with the XYZ comparer collapses shared endpoints, so each corner
            // appears once in the polygon.
            points = [.. points.Distinct(new XyzEqualityComparer())];
            // The absolute difference keeps the height positive when the end offset is below the
            // start. For example, offsets 10 and -5 give 15 internal units before conversion.
            double height = Math.Abs(extrusion.EndOffset - extrusion.StartOffset).ConvertFromInternalUnitsLengthMm();

            // The polygon is flattened to X, Y pairs, and each point's Z value is dropped.
            ExtrusionGeometry extrusionGeometry = new ExtrusionGeometry { Polygon = [.. points.SelectMany(pt => new List<double> { pt.X, pt.Y })], Height = height };

            return extrusionGeometry;
        }
    }
}
