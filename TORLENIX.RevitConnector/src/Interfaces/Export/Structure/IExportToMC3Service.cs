using TORLENIX.RevitConnector.Models.Other;

namespace TORLENIX.RevitConnector.Interfaces.Export.Structure;

public interface IExportToMC3Service
{
    /// <summary>
    /// Export revit structures cloud. If model doesn't have project or model ids
    /// a new project will be created 
    /// </summary>
    /// <param name="exportParameters"></param>
    /// <returns></returns>
    ExportInformation ExportToTORLENIX(ExportToMC3Parameters exportParameters);

}
