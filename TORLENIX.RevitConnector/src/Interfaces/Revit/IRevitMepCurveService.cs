/*
 * Contract for querying ducts, pipes and cable trays from a document: the curves, their fittings
 * and their series, plus insulation types for ducts and pipes.
 */
using TORLENIX.RevitConnector.Models.MEP;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Revit
{
    public interface IRevitMepCurveService
    {
        #region Ductwork
        public List<Duct> GetRevitDucts( Document document );
        public List<FamilyInstance> GetRevitDuctFittings( Document document );
        /// <summary>
        /// Duct series come back as two out lists, circSeries and rectSeries, rather than as a
        /// return value.
        /// </summary>
        public void GetRevitDuctSeries( Document document, out List<MepCurveSerieData> circSeries, out List<MepCurveSerieData> rectSeries );
        public List<DuctInsulationType> GetRevitDuctInsulationSeries( Document document );
        #endregion

        #region Pipework
        public List<Pipe> GetRevitPipes( Document document );
        public List<FamilyInstance> GetRevitPipeFittings( Document document );
        /// <summary>
        /// Pipes have a single series list, which is also returned through an out parameter.
        /// </summary>
        public void GetRevitPipeSeries( Document document, out List<MepCurveSerieData> pipeSeries );
        public List<PipeInsulationType> GetRevitPipeInsulationSeries( Document document );
        #endregion

        #region Cable trays
        public List<CableTray> GetRevitCableTrays( Document document );
        public List<FamilyInstance> GetRevitCableTrayFittings( Document document );
        public void GetRevitCableTraySeries( Document document, out List<MepCurveSerieData> cableTraySeries );
        #endregion

        /// <summary>
        /// Takes one series id and hands its data out through serieData, with a bool result.
        /// </summary>
        public bool GetCurveSerieData( Document document, ElementId serieId, out MepCurveSerieData serieData );
    }
}
