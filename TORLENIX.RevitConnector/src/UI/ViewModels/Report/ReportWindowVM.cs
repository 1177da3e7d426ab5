/*
 * Window view model whose only state is ReportVM, held as VMBase so that any report view model
 * type can be assigned to it.
 */
using BrivoLin.ViewModels;

namespace TORLENIX.RevitConnector.UI.ViewModels.Report
{
  /// <summary>
  /// View model to ReportWindow.
  /// </summary>
  public class ReportWindowVM : WindowVM
  {
    #region  Properties and Binding

    /// <summary>
    /// This property gets the 'Report' data needed for this 'Report Window'.
    /// </summary>
    public VMBase ReportVM
    {
      get => PropertyValue(() => ReportVM);
      set => SetPropertyValue(() => ReportVM, value);
    }
    #endregion
  }
}
