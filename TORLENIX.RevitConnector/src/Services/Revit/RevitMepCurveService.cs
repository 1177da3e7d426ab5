/*
 * Reads ducts, pipes and cable trays from a Revit document, together with their fittings, their
 * curve types and the duct and pipe insulation types. Each query builds a
 * FilteredElementCollector, limits it to either instances or element types of one built-in
 * category, and casts the results to the expected Revit class. Curve types are wrapped in
 * MepCurveSerieData, and duct types are also split by connector shape. GetCurveSerieData wraps a
 * single type id the same way. The methods share no state and can be called in any order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TORLENIX.RevitConnector.Exceptions;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.MEP;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLENIX.RevitConnector.Services.Revit
{
    public class RevitMepCurveService : IRevitMepCurveService
    {
        private readonly IRevitProject _revitProject;
        private readonly ILevelService _levelService;

        public RevitMepCurveService(IRevitProject revitProject, ILevelService levelService)
        {
            _revitProject = revitProject;
            _levelService = levelService;
        }

        public List<Duct> GetRevitDucts(Document document)
        {
            var collector = new FilteredElementCollector(document);
            // Instances only, so the cast to Duct applies to placed duct segments and not to their
            // types.
            collector.WhereElementIsNotElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_DuctCurves));
            return collector.Cast<Duct>().ToList();
        }

        public List<FamilyInstance> GetRevitDuctFittings(Document document)
        {
            var collector = new FilteredElementCollector(document);
            // Fittings are family instances of the fitting category, so they are returned as
            // FamilyInstance rather than a curve class.
            collector.WhereElementIsNotElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_DuctFitting));
            return collector.Cast<FamilyInstance>().ToList();
        }

        public void GetRevitDuctSeries(Document document, out List<MepCurveSerieData> circSeries, out List<MepCurveSerieData> rectSeries)
        {
            var collector = new FilteredElementCollector(document);
            // Element types of the duct-curve category are the duct types that are wrapped as
            // series data.
            collector.WhereElementIsElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_DuctCurves));
            var ductCurveTypes = collector.Cast<MEPCurveType>().ToList();
            // When there are no types, both out parameters are still assigned empty lists, so
            // callers never receive null.
            if (ductCurveTypes != null && ductCurveTypes.Count() > 0)
            {
                // Types of any other profile shape go into neither list.
                circSeries = ductCurveTypes.Where(x => x.Shape == ConnectorProfileType.Round).Select(x => new MepCurveSerieData(x)).ToList();
                rectSeries = ductCurveTypes.Where(x => x.Shape == ConnectorProfileType.Rectangular).Select(x => new MepCurveSerieData(x)).ToList();
            }
            else
            {
                circSeries = new List<MepCurveSerieData>();
                rectSeries = new List<MepCurveSerieData>();
            }
        }

        public List<DuctInsulationType> GetRevitDuctInsulationSeries(Document document)
        {
            // Insulation types are selected with OfCategory, which filters the same way as the
            // ElementCategoryFilter used in the other queries.
            var result = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_DuctInsulations)
                .WhereElementIsElementType()
                .Cast<DuctInsulationType>()
                .ToList();
            return result ?? new List<DuctInsulationType>();
        }

        public List<Pipe> GetRevitPipes(Document document)
        {
            var collector = new FilteredElementCollector(document);
            collector.WhereElementIsNotElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_PipeCurves));
            return collector.Cast<Pipe>().ToList();
        }

        public List<FamilyInstance> GetRevitPipeFittings(Document document)
        {
            var collector = new FilteredElementCollector(document);
            collector.WhereElementIsNotElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_PipeFitting));
            return collector.Cast<FamilyInstance>().ToList();
        }

        public void GetRevitPipeSeries(Document document, out List<MepCurveSerieData> pipeSeries)
        {
            var collector = new FilteredElementCollector(document);
            collector.WhereElementIsElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_PipeCurves));
            var pipeCurveTypes = collector.Cast<MEPCurveType>().ToList();
            // All pipe types go into one list, with no split by shape.
            if (pipeCurveTypes != null && pipeCurveTypes.Count() > 0)
                pipeSeries = pipeCurveTypes.Select(x => new MepCurveSerieData(x)).ToList();
            else
                pipeSeries = new List<MepCurveSerieData>();
        }

        public List<PipeInsulationType> GetRevitPipeInsulationSeries(Document document)
        {
            var result = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_PipeInsulations)
                .WhereElementIsElementType()
                .Cast<PipeInsulationType>()
                .ToList();
            return result ?? new List<PipeInsulationType>();
        }

        public List<CableTray> GetRevitCableTrays(Document document)
        {
            var collector = new FilteredElementCollector(document);
            collector.WhereElementIsNotElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_CableTray));
            return collector.Cast<CableTray>().ToList();
        }

        public List<FamilyInstance> GetRevitCableTrayFittings(Document document)
        {
            var collector = new FilteredElementCollector(document);
            collector.WhereElementIsNotElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_CableTrayFitting));
            return collector.Cast<FamilyInstance>().ToList();
        }

        public void GetRevitCableTraySeries(Document document, out List<MepCurveSerieData> cableTraySeries)
        {
            var collector = new FilteredElementCollector(document);
            collector.WhereElementIsElementType().WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_CableTray));
            // There is no separate empty case here; an empty collector simply yields an empty
            // list.
            cableTraySeries = collector.Cast<MEPCurveType>().Select(x => new MepCurveSerieData(x)).ToList();
        }

        public bool GetCurveSerieData(Document document, ElementId serieId, out MepCurveSerieData serieData)
        {
            // The as cast gives null for a missing element or for an element that is not a curve
            // type, and both cases return false with serieData set to null.
            var curveType = document.GetElement(serieId) as MEPCurveType;
            if (curveType == null)
            {
                serieData = null;
                return false;
            }
            serieData = new MepCurveSerieData(curveType);
            return true;
        }
    }
}
