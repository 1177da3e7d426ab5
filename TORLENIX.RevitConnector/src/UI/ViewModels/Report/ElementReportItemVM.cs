/*
 * Element row of a report: text and message id as given, ElementReference taken from the element's
 * id, IsInstance read once.
 */
using Autodesk.Revit.DB;

using TORLENIX.RevitConnector.Extensions;

namespace TORLENIX.RevitConnector.UI.ViewModels.Report
{
    public class ElementReportItemVM : ReportItemVM
    {
        public ElementReportItemVM(string text, long id, Element e) : base(text, id, e.Id.Value)
        {
            IsInstance = e.IsInstance();
        }

        public bool IsInstance { get; set; }
    }
}
