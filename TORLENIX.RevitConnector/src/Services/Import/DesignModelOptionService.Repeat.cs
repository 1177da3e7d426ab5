/*
 * Lets the user pick revisions of one, two or three design models in a dialog and returns the
 * chosen revision numbers, or nulls when nothing usable was chosen. Each public method builds one
 * list of items per model id through GetRevisionVMs, and all lookups write their errors into a
 * single OperationResult. That result goes to the report service only when every list failed or an
 * arc lookup fails. The view model receives an empty list in place of any list that failed or
 * whose id was null, and the checked selections are read back after the window closes. The two-
 * and three-model variants then require all selected revisions to resolve to one arc model id;
 * ShowOptionalRevisionSelection skips that check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.UI.Views;
using TORLENIX.RevitConnector.Utils.Comparers;
using BrivoLin.ViewModels;
using BrivoLin.Views.Utils;

namespace TORLENIX.RevitConnector.Services.Import;

public class DesignModelOptionService : IDesignModelOptionService
{
    /// <summary>
    /// Static and generated once when the type is initialised, so every instance and every dialog
    /// opened here passes the same id to WindowConfiguration.Create.
    /// </summary>
    private static string vmId = Guid.NewGuid().ToString();
    private readonly IMC3ApiService _MC3Service;
    private readonly IReportService _reportService;

    public DesignModelOptionService(IMC3ApiService mC3Service, IReportService reportService)
    {
        _MC3Service = mC3Service;
        _reportService = reportService;
    }

    /// <summary>
    /// Returns null when the revisions cannot be loaded, when ShowWindow returns false, or when no
    /// item is selected; unlike the multi-model overloads it reads SelectedRevision1 without
    /// consulting Revision1Checked.
    /// </summary>
    public int? ShowRevisionSelection(string designModelId, bool onlyPublicRevisions)
    {
        var result = new OperationResult();

        // On failure GetRevisionVMs has already added an error message to result and returns null,
        // which is why result is reported only on this path.
        var revisions = GetRevisionVMs(designModelId, onlyPublicRevisions, result);

        if (revisions == null)
        {
            _reportService.Append(result);
            return null;
        }

        var window = new DesignModelOptionsWindow();
        // Only the first list is supplied; the second and third are null and the flag is false,
        // the same flag used by the non-optional multi-model overloads.
        var vm = new DesignModelOptionsWindowVM(revisions, null, null, false);

        var configuration = WindowConfiguration.Create(vm, vmId,
            WindowConfigurationFLags.WindowPlacement);
        // A false return ends the method with null and reports nothing, so closing the dialog this
        // way is silent.
        var valid = WindowManager.Instance.ShowWindow(window, configuration);
        if (!valid)
        {
            return null;
        }

        if (vm.SelectedRevision1?.Text1 == null)
        {
            return null;
        }

        // Text1 was filled with RevisionNumber.ToString() in GetRevisionVMs, so parsing it yields
        // the original revision number.
        return int.Parse(vm.SelectedRevision1.Text1);
    }

    public (int? ventRevisionNumber, int? pipeRevisionNumber) ShowRevisionSelection(string? ventDesignModelId,
        string? pipeDesignModelId, bool onlyPublicRevisions)
    {
        var result = new OperationResult();

        var ventRevisions = ventDesignModelId != null
            ? GetRevisionVMs(ventDesignModelId, onlyPublicRevisions, result)
            : null;
        var pipeRevisions = pipeDesignModelId != null
            ? GetRevisionVMs(pipeDesignModelId, onlyPublicRevisions, result)
            : null;

        // The dialog is abandoned only when both lists are missing; if just one failed, its
        // messages stay in result unreported and that side of the dialog shows an empty list.
        if (ventRevisions == null && pipeRevisions == null)
        {
            _reportService.Append(result);
            return (null, null);
        }

        var window = new DesignModelOptionsWindow();
        var vm = new DesignModelOptionsWindowVM(ventRevisions ?? new List<SimpleItemVM>(),
            pipeRevisions ?? new List<SimpleItemVM>(), null, false);

        var configuration = WindowConfiguration.Create(vm, vmId,
            WindowConfigurationFLags.WindowPlacement);
        var valid = WindowManager.Instance.ShowWindow(window, configuration);
        if (!valid)
        {
            return (null, null);
        }

        // A side contributes a number only when its checkbox is checked and an item is selected,
        // so either value can be null even when its model id was given.
        int? ventRevisionNumber = vm.Revision1Checked && vm.SelectedRevision1?.Text1 != null
            ? int.Parse(vm.SelectedRevision1.Text1)
            : null;
        int? pipeRevisionNumber = vm.Revision2Checked && vm.SelectedRevision2?.Text1 != null
            ? int.Parse(vm.SelectedRevision2.Text1)
            : null;

        // The arc check needs two numbers; with only one selection the result is returned
        // unchecked.
        if (ventRevisionNumber != null && pipeRevisionNumber != null)
        {
            // The || short-circuits, so the pipe lookup is skipped when the vent lookup fails;
            // both lookups add their messages to the same result, which is reported on failure.
            if (!_MC3Service.GetArcModelIdOfDesignModel(ventDesignModelId!, ventRevisionNumber, out var arcId1,
                    result) ||
                !_MC3Service.GetArcModelIdOfDesignModel(pipeDesignModelId!, pipeRevisionNumber, out var arcId2,
                    result))
            {
                _reportService.Append(result);
                return (null, null);
            }

            // Both ids are strings, so != compares their values.
            if (arcId1 != arcId2)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_ArcModelVersionConflict);
                return (null, null);
            }
        }

        return (ventRevisionNumber, pipeRevisionNumber);
    }

    public (int? ventRevisionNumber, int? pipeRevisionNumber, int? energyRevisionNumber) ShowRevisionSelection(
        string? ventDesignModelId, string? pipeDesignModelId, string? energyDesignModelId, bool onlyPublicRevisions)
    {
        var result = new OperationResult();

        var ventRevisions = ventDesignModelId != null
            ? GetRevisionVMs(ventDesignModelId, onlyPublicRevisions, result)
            : null;
        var pipeRevisions = pipeDesignModelId != null
            ? GetRevisionVMs(pipeDesignModelId, onlyPublicRevisions, result)
            : null;
        var energyRevisions = energyDesignModelId != null
            ? GetRevisionVMs(energyDesignModelId, onlyPublicRevisions, result)
            : null;

        if (ventRevisions == null && pipeRevisions == null && energyRevisions == null)
        {
            _reportService.Append(result);
            return (null, null, null);
        }

        var window = new DesignModelOptionsWindow();
        var vm = new DesignModelOptionsWindowVM(ventRevisions ?? new List<SimpleItemVM>(),
            pipeRevisions ?? new List<SimpleItemVM>(), energyRevisions ?? new List<SimpleItemVM>(), false);

        var configuration = WindowConfiguration.Create(vm, vmId,
            WindowConfigurationFLags.WindowPlacement);
        var valid = WindowManager.Instance.ShowWindow(window, configuration);
        if (!valid)
        {
            return (null, null, null);
        }

        int? ventRevisionNumber = vm.Revision1Checked && vm.SelectedRevision1?.Text1 != null
            ? int.Parse(vm.SelectedRevision1.Text1)
            : null;
        int? pipeRevisionNumber = vm.Revision2Checked && vm.SelectedRevision2?.Text1 != null
            ? int.Parse(vm.SelectedRevision2.Text1)
            : null;
        int? energyRevisionNumber = vm.Revision3Checked && vm.SelectedRevision3?.Text1 != null
            ? int.Parse(vm.SelectedRevision3.Text1)
            : null;

        // Counts the non-null selections, e.g. vent 5, pipe null, energy 7 gives 1 + 0 + 1 = 2,
        // which triggers the arc consistency check.
        var revisionCount = (ventRevisionNumber != null ? 1 : 0) + (pipeRevisionNumber != null ? 1 : 0) +
                            (energyRevisionNumber != null ? 1 : 0);
        if (revisionCount > 1)
        {
            // More than one BelviLix revision was selected => Check that those all derive from the same Arc revision.
            var arcIds = new List<string>();

            if (ventRevisionNumber != null)
            {
                // Any failed lookup reports the accumulated result and discards all selections,
                // including those already resolved.
                var gotArc = _MC3Service.GetArcModelIdOfDesignModel(ventDesignModelId!, ventRevisionNumber, out var arcId,
                    result);
                if (!gotArc)
                {
                    _reportService.Append(result);
                    return (null, null, null);
                }

                arcIds.Add(arcId!);
            }

            if (pipeRevisionNumber != null)
            {
                var gotArc = _MC3Service.GetArcModelIdOfDesignModel(pipeDesignModelId!, pipeRevisionNumber, out var arcId,
                    result);
                if (!gotArc)
                {
                    _reportService.Append(result);
                    return (null, null, null);
                }

                arcIds.Add(arcId!);
            }

            if (energyRevisionNumber != null)
            {
                var gotArc = _MC3Service.GetArcModelIdOfDesignModel(energyDesignModelId!, energyRevisionNumber, out var arcId,
                    result);
                if (!gotArc)
                {
                    _reportService.Append(result);
                    return (null, null, null);
                }

                arcIds.Add(arcId!);
            }

            // Each selected revision added exactly one id, so one distinct value means all agree;
            // ids X, X, Y give two distinct values and abort with an error.
            if (arcIds.Distinct().Count() != 1)
            {
                _reportService.AddMessage(ResultType.Error, Localizations.Error_ArcModelVersionConflict2);
                return (null, null, null);
            }
        }

        return (ventRevisionNumber, pipeRevisionNumber, energyRevisionNumber);
    }
    
    /// <summary>
    /// Same loading and reading as the three-model overload, but it opens DesignModelOptionsWindow2
    /// with the flag set to true and applies no arc consistency check, so any combination of nulls
    /// and numbers is returned as selected.
    /// </summary>
    public (int? ventRevisionNumber, int? pipeRevisionNumber, int? energyRevisionNumber) ShowOptionalRevisionSelection(
        string? ventDesignModelId, string? pipeDesignModelId, string? energyDesignModelId, bool onlyPublicRevisions)
    {
        var result = new OperationResult();

        var ventRevisions = ventDesignModelId != null
            ? GetRevisionVMs(ventDesignModelId, onlyPublicRevisions, result)
            : null;
        var pipeRevisions = pipeDesignModelId != null
            ? GetRevisionVMs(pipeDesignModelId, onlyPublicRevisions, result)
            : null;
        var energyRevisions = energyDesignModelId != null
            ? GetRevisionVMs(energyDesignModelId, onlyPublicRevisions, result)
            : null;

        if (ventRevisions == null && pipeRevisions == null && energyRevisions == null)
        {
            _reportService.Append(result);
            return (null, null, null);
        }

        // A different window class than the other overloads, bound to the same view model type and
        // the same shared vmId.
        var window = new DesignModelOptionsWindow2();
        var vm = new DesignModelOptionsWindowVM(ventRevisions ?? new List<SimpleItemVM>(),
            pipeRevisions ?? new List<SimpleItemVM>(), energyRevisions ?? new List<SimpleItemVM>(), true);

        var configuration = WindowConfiguration.Create(vm, vmId,
            WindowConfigurationFLags.WindowPlacement);
        var valid = WindowManager.Instance.ShowWindow(window, configuration);
        if (!valid)
        {
            return (null, null, null);
        }

        int? ventRevisionNumber = vm.Revision1Checked && vm.SelectedRevision1?.Text1 != null
            ? int.Parse(vm.SelectedRevision1.Text1)
            : null;
        int? pipeRevisionNumber = vm.Revision2Checked && vm.SelectedRevision2?.Text1 != null
            ? int.Parse(vm.SelectedRevision2.Text1)
            : null;
        int? energyRevisionNumber = vm.Revision3Checked && vm.SelectedRevision3?.Text1 != null
            ? int.Parse(vm.SelectedRevision3.Text1)
            : null;

        return (ventRevisionNumber, pipeRevisionNumber, energyRevisionNumber);
    }

    /// <summary>
    /// Returns display items for one design model, or null after adding an error message to result;
    /// callers rely on that null-plus-message contract.
    /// </summary>
    private List<SimpleItemVM>? GetRevisionVMs(string designModelId, bool onlyPublicRevisions,
        OperationResult result)
    {
        // Get revisions of design model.
        // First get all revisions and then decide how to display them to the user.
        if (!_MC3Service.GetRevisions(designModelId, out var rs, null, result))
        {
            // Reported with code 0 and error severity; the messages written by GetRevisions itself
            // stay in result alongside it.
            result.AddResultMessage(Localizations.Error_NoRevisions, 0, ResultType.Error);
            return null;
        }

        List<Revision>? publicRevisions = null;
        if (onlyPublicRevisions)
        {
            // When rs is null, the null-conditional makes publicRevisions null, which the check
            // below treats as no revisions.
            publicRevisions = rs?.Where(x => x.IsPublic)
                .ToList();
        }
        else
        {
            // Without filtering every revision is used, yet an empty list still produces the
            // no-published-revisions message below.
            publicRevisions = rs;
        }

        // An empty list is rejected here, which also keeps the later First() call from throwing.
        if (publicRevisions == null || publicRevisions.Count == 0)
        {
            result.AddResultMessage(Localizations.Error_NoPublishedRevisions, 0, ResultType.Error);
            return null;
        }

        // Initialize the VM for the window.
        var revisions = publicRevisions
            .Select(x => new SimpleItemVM(x.RevisionNumber.ToString(),
                string.IsNullOrEmpty(x.Description)
                    ? x.RevisionNumber.ToString()
                    : x.RevisionNumber + ": " + x.Description))
            .ToList();

        // Sort the revisions in descending order.
        revisions.Sort(new SimpleItemByText1Comparer(true));

        // Select the first item in the list by default.
        revisions.First().IsSelected = true;

        // Each item carries the revision number as Text1 and a label such as "12: description", or
        // just "12" when the description is empty; the list is sorted with
        // SimpleItemByText1Comparer(true) and its first item is preselected.
        return revisions;
    }
}
