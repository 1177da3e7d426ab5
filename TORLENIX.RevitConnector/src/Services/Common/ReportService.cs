/*
 * Collects result messages from an operation into one static result shared by all instances, then
 * opens a report window whose rows can select and zoom to their elements. Callers clear it with
 * StartReporting, add messages or whole results, and finish with ShowReport, which also stores the
 * document used later when the window calls back to show an element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Extensions;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.ViewModels.Report;
using TORLENIX.RevitConnector.UI.Views;
using BrivoLin.Views.Utils;

namespace TORLENIX.RevitConnector.Services.Common;

public class ReportService : IReportService
{
    /// <summary>
    /// Static and created once per process, so the window manager gets the same id on every
    /// ShowReport call.
    /// </summary>
    private static string vmId = Guid.NewGuid().ToString();

    /// <summary>
    /// Static, so messages added through any instance land in the same result until StartReporting
    /// clears it.
    /// </summary>
    private static OperationResult _operationResult = new();
    private Document _document;

    public void StartReporting()
    {
        _operationResult.Clear();
    }

    public void Append(OperationResult result)
    {
        _operationResult.Append(result);
    }

    public void AddMessage(ResultMessage message)
    {
        _operationResult.Add(message);
    }

    public void AddMessage(ResultType type, string message, int code = 0)
    {
        _operationResult.AddResultMessage(message, code, type);
    }

    public void AddMessage(ResultType type, string message, Element element, int code = 0)
    {
        _operationResult.AddResultMessage(message, code, type, element);
    }

    public bool HasErrorsOrWarnings()
    {
        return !_operationResult.IsOverallSuccess;
    }

    public bool ContainsReference(Element element)
    {
        return _operationResult.ContainsReferences(new List<Element> { element });
    }

    public bool ShowReport(Document document, bool showAlways)
    {
        _document = document;

        // && binds tighter than ||: an empty result always returns without a window, and a
        // non-empty one is skipped only when showAlways is false and the overall result is
        // Success.
        if (!showAlways && _operationResult.OverAllResult == OperationResultCode.Success || _operationResult.Count == 0)
        {
            return true;
        }

        if (!document.ActiveView.IsValidView())
        {
            MessageBox.Show(Localizations.Error_ReportInvalidView, Localizations.AppName);
            return false;
        }

        // The window calls this delegate with its owner handle and a row parameter whose text is
        // read as an element id.
        Func<nint, object, int> callback = ShowElement;

        var reportWindow = new ReportWindow();
        reportWindow.ExternalUICallback = callback;

        var viewModel = new ReportWindowVM
        {
            ReportVM = new ReportVM(_operationResult)
        };

        WindowManager.Instance.ShowWindow(reportWindow, WindowConfiguration.Create(viewModel, vmId));
        return true;
    }

    private int ShowElement(nint owner, object param)
    {
        var retVal = 0;

        if (owner == IntPtr.Zero || param == null || _document == null)
        {
            return retVal;
        }

        try
        {
            // A non-numeric parameter throws here and is swallowed below, leaving the selection
            // unchanged; 0 is returned in every case.
            var elementId = long.Parse(param.ToString() ?? "-1");

            var element = _document.GetElement(new ElementId(elementId));

            if (element != null && element.IsValidObject)
            {
                var uiDoc = new UIDocument(element.Document);

                uiDoc.Selection.SetElementIds(new List<ElementId> { element.Id });
                uiDoc.ShowElements(element);
            }
        }
        catch (Exception)
        {
            // ignored
        }

        return retVal;
    }
}
