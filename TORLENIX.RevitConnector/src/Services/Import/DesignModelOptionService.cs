/*
 * Shows a revision-picking dialog for one to four design models and returns the chosen revision
 * numbers, or nulls when nothing usable was chosen. Each public method loads the revision lists
 * through GetRevisionVMs and collects errors in one shared OperationResult. It then shows a
 * DesignModelOptionsWindow (or DesignModelOptionsWindow2 for the optional variant) bound to a
 * DesignModelOptionsWindowVM and reads the ticked and selected items back as numbers. The
 * non-optional multi-model methods then ask _MC3Service for the architectural model id behind each
 * selected revision. They reject the selection with an error in _reportService unless all ids are
 * equal.
 */
using TORLENIX.QuariLia.ApiClient.Model.Common;
using TORLENIX.QuariLia.Common.Services;
using TORLENIX.QuariLia.Common.Utils;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.UI.Views;
using TORLENIX.RevitConnector.Utils.Comparers;
using BrivoLin.ViewModels;
using BrivoLin.Views.Utils;
using System.Windows;
using TORLENIX.RevitConnector.Interfaces.Common;
using TORLENIX.RevitConnector.Interfaces.Import;
using BrivoLin.ViewModels.Interfaces;
using static TORLENIX.RevitConnector.Resources.Localizations;

namespace TORLENIX.RevitConnector.Services.Import;

/// <summary>
/// Every public method talks to the user through a modal dialog and reports problems through
/// _reportService rather than by throwing; a null in a returned slot means "nothing selected" or
/// "aborted".
/// </summary>
public class DesignModelOptionService : IDesignModelOptionService
{
	/// <summary>
	/// Supplies revision lists in GetRevisionVMs and the architectural model id of a chosen
	/// revision in the consistency checks.
	/// </summary>
	private readonly IMC3ApiService _MC3Service;
	/// <summary>
	/// Receives the collected OperationResult or a single error message whenever a method returns
	/// nulls because of a failure.
	/// </summary>
	private readonly IReportService _reportService;
    /// <summary>
    /// Created once for the type and passed to every WindowConfiguration.Create call, so all
    /// dialogs shown by any instance use the same id string for the whole process.
    /// </summary>
    private static string vmId = Guid.NewGuid().ToString();

    public DesignModelOptionService(IMC3ApiService mC3Service, IReportService reportService)
	{
		_MC3Service = mC3Service;
		_reportService = reportService;
	}

	/// <summary>
	/// If there are no revisions return null and add Error message to _reportService
	/// </summary>
	/// <param name="onlyPublicRevisions">If false all revisions are displayed, otherwise only public revisions</param>
    public int? ShowRevisionSelection(string designModelId, bool onlyPublicRevisions)
    {
        // Filled by GetRevisionVMs with the reason why no list could be built.
        var getRevisionResult = new OperationResult();
        var revisionVMs = GetRevisionVMs(designModelId, onlyPublicRevisions, getRevisionResult);
        // A null list means the lookup failed or no revisions passed the filter; the dialog is
        // never shown in that case.
        if (revisionVMs == null)
        {
            _reportService.Append(getRevisionResult);
            return null;
        }
        DesignModelOptionsWindow choiceWindow = new DesignModelOptionsWindow();
        // Only the first slot gets revisions; the others are passed as null.
        var optionsVM = new DesignModelOptionsWindowVM(revisionVMs, null, null, false);
        var configuration = WindowConfiguration.Create(optionsVM, vmId, WindowConfigurationFLags.Lite);
        var dialogResult = WindowManager.Instance.ShowWindow(choiceWindow, configuration);

        // Cancelling or closing the dialog yields a null result, the same as an empty selection,
        // and nothing is reported.
        if (!dialogResult)
            return null;

        if (optionsVM.SelectedRevision1?.Text1 == null)
            return null;

        // Unlike the multi-model overloads, Revision1Checked is not consulted here. Text1 was
        // built from RevisionNumber.ToString() in GetRevisionVMs, so parsing it returns the
        // revision number, e.g. "12" becomes 12.
        return int.Parse(optionsVM.SelectedRevision1.Text1);
    }

    public (int? ventRevision, int? pipeRevision) ShowRevisionSelection(string ventDesignModelId, string pipeDesignModelId, bool onlyPublicRevisions)
    {
        // One result object collects messages from every lookup and from the later architectural
        // checks, so a later Append also carries any earlier revision-lookup errors.
        var result = new OperationResult();
        // A null model id skips the lookup entirely, leaving that slot null just like a failed
        // lookup.
        var revisionVMs1 = ventDesignModelId != null ?  GetRevisionVMs(ventDesignModelId, onlyPublicRevisions, result) : null;
        var revisionVMs2 = pipeDesignModelId != null ? GetRevisionVMs(pipeDesignModelId, onlyPublicRevisions, result) : null;

        // The dialog opens as long as at least one model has revisions; a model without any is
        // shown with an empty list instead.
        if (revisionVMs1 == null && revisionVMs2 == null)
        {
            _reportService.Append(result);
            return (null, null);
        }
        DesignModelOptionsWindow choiceWindow = new DesignModelOptionsWindow();
        var optionsVM = new DesignModelOptionsWindowVM(revisionVMs1 ?? new List<SimpleItemVM>(), revisionVMs2 ?? new List<SimpleItemVM>(), null, false);
        var configuration = WindowConfiguration.Create(optionsVM, vmId, WindowConfigurationFLags.Lite);
        var dialogResult = WindowManager.Instance.ShowWindow(choiceWindow, configuration);

        if (!dialogResult)
            return (null, null);

        // A slot counts as chosen only when its checkbox is ticked and an item is selected;
        // otherwise it stays null even if the user picked a revision.
        int? revisonIndex1 = (optionsVM.Revision1Checked && optionsVM.SelectedRevision1?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision1?.Text1) : null;
        int? revisionIndex2 = (optionsVM.Revision2Checked && optionsVM.SelectedRevision2?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision2?.Text1) : null;

        // The shared-base check only makes sense with two selections; a single selection is
        // returned unchecked.
        if (revisonIndex1 != null && revisionIndex2 != null)
        {
            // Because of the short-circuit ||, the pipe model is not queried when the ventilation
            // lookup already failed.
            if(!_MC3Service.GetArcModelIdOfDesignModel(ventDesignModelId, revisonIndex1, out var arcModelId1, result) || !_MC3Service.GetArcModelIdOfDesignModel(pipeDesignModelId, revisionIndex2, out var arcModelId2, result))
            {
                  _reportService.Append(result);
                  return (null, null);
            }
            // String comparison by value: arc ids "A" and "A" pass and both numbers are returned,
            // "A" and "B" abort with a conflict error and (null, null).
            if(arcModelId1 != arcModelId2)
            {
                _reportService.AddMessage(ResultType.Error, Error_ArcModelVersionConflict);
                return (null, null);
            }
        }

        return (revisonIndex1, revisionIndex2);
    }

	
    public (int? ventRevision, int? pipeRevision, int? energyRevision) ShowRevisionSelection(string ventDesignModelId, string pipeDesignModelId, string electricalDesignModelId, bool onlyPublicRevisions)
    {
        var result = new OperationResult();
        // Same loading rules as the two-model overload, extended to the electrical model in the
        // third slot.
        var revisionVMs1 = ventDesignModelId != null ?  GetRevisionVMs(ventDesignModelId, onlyPublicRevisions, result) : null;
        var revisionVMs2 = pipeDesignModelId != null ? GetRevisionVMs(pipeDesignModelId, onlyPublicRevisions, result) : null;

        var revisionVMs3 = electricalDesignModelId != null ? GetRevisionVMs(electricalDesignModelId, onlyPublicRevisions, result) : null;

        if (revisionVMs1 == null && revisionVMs2 == null && revisionVMs3 == null)
        {
            _reportService.Append(result);
            return (null, null, null);
        }
        var choiceWindow = new DesignModelOptionsWindow();
        var optionsVM = new DesignModelOptionsWindowVM(revisionVMs1 ?? new List<SimpleItemVM>(), revisionVMs2 ?? new List<SimpleItemVM>(), revisionVMs3 ?? new List<SimpleItemVM>(), false);
        var configuration = WindowConfiguration.Create(optionsVM, vmId, WindowConfigurationFLags.Lite);
        var dialogResult = WindowManager.Instance.ShowWindow(choiceWindow, configuration);

        if(!dialogResult)
            return (null, null, null);
        
        // Each index is set only for a ticked slot with a selected item whose Text1 holds the
        // revision number.
        int? revisonIndex1 = (optionsVM.Revision1Checked && optionsVM.SelectedRevision1?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision1?.Text1) : null;
        int? revisionIndex2 = (optionsVM.Revision2Checked && optionsVM.SelectedRevision2?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision2?.Text1) : null;
        int? revisionIndex3 = (optionsVM.Revision3Checked && optionsVM.SelectedRevision3?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision3?.Text1) : null;

        // Counts the chosen slots, e.g. ventilation and electrical chosen, pipe not gives 2.
        int numProvisions = (revisonIndex1 is not null ? 1 : 0) + (revisionIndex2 is not null ? 1 : 0) + (revisionIndex3 is not null ? 1 : 0);

        // With zero or one selection there is nothing to compare, so the values are returned
        // without asking the service.
        if (numProvisions > 1)
        {
            // Holds one architectural id per chosen slot, in slot order, for the equality test
            // below.
            var arcModelIds = new List<string>();
            if (revisonIndex1 is not null)
            {
                 // Any failed lookup aborts the whole selection and reports everything collected
                 // so far in result.
                 if(!_MC3Service.GetArcModelIdOfDesignModel(ventDesignModelId, revisonIndex1, out var arcModelId1, result))
                {
                    _reportService.Append(result);
                    return (null, null, null);
                }
                arcModelIds.Add(arcModelId1!);
            }

            if (revisionIndex2 is not null)
            {
                if(!_MC3Service.GetArcModelIdOfDesignModel(pipeDesignModelId, revisionIndex2, out var arcModelId2, result))
                {
                    _reportService.Append(result);
                    return (null, null, null);
                }
                arcModelIds.Add(arcModelId2!);
            }

            if (revisionIndex3 is not null)
            {
                if (!_MC3Service.GetArcModelIdOfDesignModel(electricalDesignModelId, revisionIndex3, out var arcModelId3, result))
                {
                    _reportService.Append(result);
                    return (null, null, null);
                }
                arcModelIds.Add(arcModelId3!);
            }

            // With at least two entries, the distinct count is 1 only if all ids match. For
            // example ["A", "A", "B"] gives 2, so the selection is rejected with
            // Error_ArcModelVersionConflict2. A null id is treated as its own value by Distinct.
            if (arcModelIds.Distinct().Count() != 1)
            {
                _reportService.AddMessage(ResultType.Error, Error_ArcModelVersionConflict2);
                return (null, null, null);
            }
        }

        return (revisonIndex1, revisionIndex2, revisionIndex3);
    }
	
	
	/// <summary>
	/// Same flow as the three-model overload with the energy model as a fourth slot; any two or
	/// more chosen slots must share one architectural model id.
	/// </summary>
	public (int? SelectedRevisionIndex1, int? SelectedRevisionIndex2, int? SelectedRevisionIndex3, int? SelectedRevisionIndex4) ShowRevisionSelection(
		string ventDesignModelId, 
		string pipeDesignModelId,
		string electricalDesignModelId, 
		string energyDesignModelId, 
		bool onlyPublicRevisions)
	{
		var result = new OperationResult();
        var revisionVMs1 = ventDesignModelId != null ?  GetRevisionVMs(ventDesignModelId, onlyPublicRevisions, result) : null;
        var revisionVMs2 = pipeDesignModelId != null ? GetRevisionVMs(pipeDesignModelId, onlyPublicRevisions, result) : null;
        var revisionVMs3 = electricalDesignModelId != null ? GetRevisionVMs(electricalDesignModelId, onlyPublicRevisions, result) : null;
        var revisionVMs4 = energyDesignModelId != null ? GetRevisionVMs(energyDesignModelId, onlyPublicRevisions, result) : null;
		
        if (revisionVMs1 == null && revisionVMs2 == null && revisionVMs3 == null && revisionVMs4 == null)
        {
            _reportService.Append(result);
            return (null, null, null, null);
        }
        DesignModelOptionsWindow choiceWindow = new DesignModelOptionsWindow();
        // Called without the fourth boolean argument used by the smaller overloads.
        var optionsVM = new DesignModelOptionsWindowVM(revisionVMs1 ?? new List<SimpleItemVM>(), 
			revisionVMs2 ?? new List<SimpleItemVM>(), 
			revisionVMs3 ?? new List<SimpleItemVM>(), 
			revisionVMs4 ?? new List<SimpleItemVM>());
		
        var configuration = WindowConfiguration.Create(optionsVM, vmId, WindowConfigurationFLags.Lite);
        var dialogResult = WindowManager.Instance.ShowWindow(choiceWindow, configuration);
		
        if(!dialogResult)
            return (null, null, null, null);
		
        int? revisionIndex1 = (optionsVM.Revision1Checked && optionsVM.SelectedRevision1?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision1?.Text1) : null;
        int? revisionIndex2 = (optionsVM.Revision2Checked && optionsVM.SelectedRevision2?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision2?.Text1) : null;
        int? revisionIndex3 = (optionsVM.Revision3Checked && optionsVM.SelectedRevision3?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision3?.Text1) : null;
		int? revisionIndex4 = (optionsVM.Revision4Checked && optionsVM.SelectedRevision4?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision4?.Text1) : null;
		
        // Counts the chosen slots among all four; for example only energy chosen gives 1, and that
        // number is returned without a consistency check.
        int numProvisions = (revisionIndex1 is not null ? 1 : 0) + (revisionIndex2 is not null ? 1 : 0) + (revisionIndex3 is not null ? 1 : 0) + (revisionIndex4 is not null ? 1 : 0);
		
        if (numProvisions > 1)
        {
            var arcModelIds = new List<string>();
			
            if (revisionIndex1 is not null)
            {
                 if(!_MC3Service.GetArcModelIdOfDesignModel(ventDesignModelId, revisionIndex1, out var arcModelId1, result))
                {
                    _reportService.Append(result);
                    return (null, null, null, null);
                }
                arcModelIds.Add(arcModelId1!);
            }
            if (revisionIndex2 is not null)
            {
                if(!_MC3Service.GetArcModelIdOfDesignModel(pipeDesignModelId, revisionIndex2, out var arcModelId2, result))
                {
                    _reportService.Append(result);
                    return (null, null, null, null);
                }
                arcModelIds.Add(arcModelId2!);
            }
            if (revisionIndex3 is not null)
            {
                if (!_MC3Service.GetArcModelIdOfDesignModel(electricalDesignModelId, revisionIndex3, out var arcModelId3, result))
                {
                    _reportService.Append(result);
                    return (null, null, null, null);
                }
                arcModelIds.Add(arcModelId3!);
            }
            // The energy revision takes part in the same equality test as the other three models.
            if(revisionIndex4 is not null)
            {
                if (!_MC3Service.GetArcModelIdOfDesignModel(energyDesignModelId, revisionIndex4, out var arcModelId4, result))
                {
                    _reportService.Append(result);
                    return (null, null, null, null);
                }
                arcModelIds.Add(arcModelId4!);
            }

            if (arcModelIds.Distinct().Count() != 1)
            {
                _reportService.AddMessage(ResultType.Error, Error_ArcModelVersionConflict2);
                return (null, null, null, null);
            }
        }
		
        return (revisionIndex1, revisionIndex2, revisionIndex3, revisionIndex4);
    }

	/// <summary>
	/// Reuses the four-slot optional dialog with no electrical model, so that slot is empty. The
	/// energy result, fourth slot, is returned as the third tuple element.
	/// </summary>
	public (int? ventRevision, int? pipeRevision, int? energyRevision) ShowOptionalRevisionSelection(string ventDesignModelId, string pipeDesignModelId, string energyDesignModelId, bool onlyPublicRevisions)
	{
		var result = ShowOptionalRevisionSelection(ventDesignModelId, pipeDesignModelId, null, energyDesignModelId, onlyPublicRevisions);
		return (result.SelectedRevisionIndex1, result.SelectedRevisionIndex2, result.SelectedRevisionIndex4);
	}

	
	/// <summary>
	/// Unlike ShowRevisionSelection, the selected revisions are returned without any architectural
	/// model check, so revisions based on different models can come back together.
	/// </summary>
	public (int? SelectedRevisionIndex1, int? SelectedRevisionIndex2, int? SelectedRevisionIndex3, int ? SelectedRevisionIndex4) ShowOptionalRevisionSelection(
		string ventDesignModelId, 
		string pipeDesignModelId,
		string electricalDesignModelId, 
		string energyDesignModelId, 
		bool onlyPublicRevisions)
	{
		var result = new OperationResult();
        var revisionVMs1 = ventDesignModelId != null ?  GetRevisionVMs(ventDesignModelId, onlyPublicRevisions, result) : null;
        var revisionVMs2 = pipeDesignModelId != null ? GetRevisionVMs(pipeDesignModelId, onlyPublicRevisions, result) : null;
        var revisionVMs3 = electricalDesignModelId != null ? GetRevisionVMs(electricalDesignModelId, onlyPublicRevisions, result) : null;
        var revisionVMs4 = energyDesignModelId != null ? GetRevisionVMs(energyDesignModelId, onlyPublicRevisions, result) : null;

        if (revisionVMs1 == null && revisionVMs2 == null && revisionVMs3 == null && revisionVMs4 == null)
        {
            _reportService.Append(result);
            return (null, null, null, null);
        }
        
        // A different window type from the other methods, paired with isOptional: true on the view
        // model.
        var choiceWindow = new DesignModelOptionsWindow2();
        
        var optionsVM = new DesignModelOptionsWindowVM(revisionVMs1 ?? new List<SimpleItemVM>(), 
			revisionVMs2 ?? new List<SimpleItemVM>(), 
			revisionVMs3 ?? new List<SimpleItemVM>(), 
			revisionVMs4 ?? new List<SimpleItemVM>(), 
			useRadioButtons: true);
        
        var configuration = WindowConfiguration.Create(optionsVM, vmId, WindowConfigurationFLags.Lite);
        var dialogResult = WindowManager.Instance.ShowWindow(choiceWindow, configuration);
		
        if(!dialogResult)
            return (null, null, null, null);
		
        // Read the same way as in the mandatory overloads: an unticked slot or one without a
        // selected item yields null.
        int? revisionIndex1 = (optionsVM.Revision1Checked && optionsVM.SelectedRevision1?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision1?.Text1) : null;
        int? revisionIndex2 = (optionsVM.Revision2Checked && optionsVM.SelectedRevision2?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision2?.Text1) : null;
        int? revisionIndex3 = (optionsVM.Revision3Checked && optionsVM.SelectedRevision3?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision3?.Text1) : null;
		int? revisionIndex4 = (optionsVM.Revision4Checked && optionsVM.SelectedRevision4?.Text1 != null) ? int.Parse(optionsVM.SelectedRevision4?.Text1) : null;

        return (revisionIndex1, revisionIndex2, revisionIndex3, revisionIndex4);
    }

	/// <summary>
	/// Builds the list items for one design model's revisions, or returns null after adding an
	/// error message to result; callers decide whether and when to report it.
	/// </summary>
	private List<SimpleItemVM>? GetRevisionVMs(string designModelId, bool onlyPublicRevisions, OperationResult result)
	{
		// Failure here adds Error_NoRevisions on top of whatever GetRevisions itself wrote into
		// result.
		if (!_MC3Service.GetRevisions(designModelId, out var revisions, null, result))
		{
			result.AddResultMessage(Error_NoRevisions, 0, ResultType.Error);
			return null;
		}

		// With the filter on only public revisions remain; without it the service list is used as
		// is.
		var filteredRevisions = onlyPublicRevisions
			? revisions?.Where(x => x.IsPublic).ToList()
			: revisions;

		// Error_NoPublishedRevisions is added for a null or empty list whether or not the public
		// filter was applied.
		if (filteredRevisions == null || filteredRevisions.Count == 0)
		{
			result.AddResultMessage(Error_NoPublishedRevisions, 0, ResultType.Error);
			return null;
		}

		// Text1 carries the revision number as text, which the callers parse back. The display
		// text adds the description when present: revision 3 with "Ducts" gives ("3", "3: Ducts"),
		// and with no description gives ("3", "3").
		var retVal = filteredRevisions
			.Select(x => new SimpleItemVM(x.RevisionNumber.ToString(),
				string.IsNullOrEmpty(x.Description) ? x.RevisionNumber.ToString() : $"{x.RevisionNumber}: {x.Description}"))
			.ToList();

		// The list is sorted with SimpleItemByText1Comparer(true) before the preselection, so
		// which revision starts selected depends on that ordering.
		retVal.Sort(new SimpleItemByText1Comparer(true));

		// The list is known to be non-empty here, so First() cannot throw; the preselected item is
		// what the dialog shows as chosen by default.
		retVal.First().IsSelected = true;

		return retVal;
	}
}
