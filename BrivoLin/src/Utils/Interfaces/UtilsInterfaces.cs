/*
 * Declares three contracts: the texts of the filter-views dialog, a value check that reports its
 * message through an out parameter, and a store of view-model states keyed by view-model id.
 */
using BrivoLin.ViewModels.Interfaces;
using BrivoLin.ViewModels.Utils;

namespace BrivoLin.Utils.Interfaces
{
  /// <summary>
  /// Texts of the filter-views dialog.
  /// </summary>
  public interface ILocalizationProvider
  {
    string Header { get; }
    string InformationGroupBox { get; }
    string InformationText1 { get; }
    string InformationText2 { get; }
    string InformationText3 { get; }
    string FilterGroupBox { get; }
    string FilterByNameText { get; }
    string FilterByViewTypesText { get; }
    string FilterByTemplateViews { get; }
    string SelectionsGroupBox { get; }
    string AutomaticViewSelectionText { get; }
    string SelectedViewText { get; }
    string FilteredViewsGroupBox { get; }
    string OkButton { get; }
    string CancelButton { get; }
  }

  public interface IValidationRule<T>
  {
    /// <summary>
    /// The error parameter is out, so an implementation must assign it on every path, including
    /// when it returns true.
    /// </summary>
    bool Validate(T val, out string error);
  }

  /// <summary>
  /// Stores view-model states by view-model id.
  /// </summary>
  public interface IVMStateProvider
  {
    bool HasStateForVm(string vmId);
    /// <summary>
    /// WindowManager calls this only after HasStateForVm returns true. When it returns true,
    /// WindowManager passes state and restoredVersion to IRestorableVM.ApplyRestorableState.
    /// </summary>
    bool GetRestorableState(IRestorableVM vm, string vmId, out string restoredVersion, out VMState state);
    /// <summary>
    /// WindowManager calls this after a confirmed modal close, or when a modeless window closes,
    /// with the state from vm.GetRestorableState().
    /// </summary>
    bool SaveState(IRestorableVM vm, string vmId, VMState state);
  }
}
