/*
 * Contract for converting a Revit solid into a faceted boundary representation, with a separate
 * test of whether a solid can be faceted and an optimizer that rewrites its ref lists in place.
 */
using Autodesk.Revit.DB;
using TORLENIX.RevitConnector.Models.Geometry;
using System.Collections.Generic;

namespace TORLENIX.RevitConnector.Interfaces.Geometry
{
    public interface ISolidFacetedBRepService
    {
        FacetedBRepResult ExtractAsFacetedBRep( Solid solid, double levelOfDetail = 0 );
        bool SolidCanBeFaceted( Solid solid );
        bool OptimizeBRep( ref List<List<List<int>>> faces, ref List<XYZ> pts );
    }
}
