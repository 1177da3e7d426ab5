/*
 * Collects messages and operation results and then shows them as a report for a document. Callers
 * call StartReporting first, add entries with AddMessage or Append, and finally call ShowReport.
 */
using Autodesk.Revit.DB;
using TORLENIX.QuariLia.Common.Utils;

namespace TORLENIX.RevitConnector.Interfaces.Common;

public interface IReportService
{

    #region methods

    void StartReporting();

    void Append(OperationResult result);
    
    void AddMessage(ResultMessage message);
    
    void AddMessage(ResultType type, string message, int code = 0);
    
    void AddMessage(ResultType type, string message, Element element, int code = 0);

    bool HasErrorsOrWarnings();

    bool ContainsReference(Element element);

    bool ShowReport(Document document, bool showAlways = false);

    #endregion
}
