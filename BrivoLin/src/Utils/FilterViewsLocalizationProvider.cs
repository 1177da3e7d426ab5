using BrivoLin.Utils.Interfaces;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Class implementing ILocalizationProvider interface, 
  /// which provides localized strings for the views.
  /// </summary>
  public class FilterViewsLocalizationProvider : ILocalizationProvider
  {
    /// <summary>
    /// Constructor of the FilterViewsLocalizationProvider.
    /// </summary>
    public FilterViewsLocalizationProvider(string header, string infoGr, string infoStr1, string infoStr2, string infoStr3,
                                           string filterGr, string filterByName, string filterByViewType, string filterByTemplateView,
                                           string selectionGr, string automaticViewSelection, string selectedViewText,
                                           string filteredViewsGr, string okayButton, string cancelButton)
    {
      // All fifteen texts are assigned positionally from the constructor parameters. Swapping two
      // arguments of the same string type compiles but shows text in the wrong place.
      Header = header;
      InformationGroupBox = infoGr;
      InformationText1 = infoStr1;
      InformationText2 = infoStr2;
      InformationText3 = infoStr3;
      FilterGroupBox = filterGr;
      FilterByNameText = filterByName;
      FilterByViewTypesText = filterByViewType;
      // The names differ here: filterByTemplateView is stored in FilterByTemplateViews, and
      // filterByViewType in FilterByViewTypesText.
      FilterByTemplateViews = filterByTemplateView;
      SelectionsGroupBox = selectionGr;
      AutomaticViewSelectionText = automaticViewSelection;
      SelectedViewText = selectedViewText;
      FilteredViewsGroupBox = filteredViewsGr;
      // okayButton is stored in OkButton. The setters are public, so any of these texts can also
      // be replaced after construction.
      OkButton = okayButton;
      CancelButton = cancelButton;
    }

    /// <summary>
    /// Header.
    /// </summary>
    public string Header { get; set; }

    /// <summary>
    /// infoGrbox.
    /// </summary>
    public string InformationGroupBox { get; set; }

    /// <summary>
    /// First info text.
    /// </summary>
    public string InformationText1 { get; set; }

    /// <summary>
    /// Second info text.
    /// </summary>
    public string InformationText2 { get; set; }

    /// <summary>
    /// Third info text.
    /// </summary>
    public string InformationText3 { get; set; }

    /// <summary>
    /// Filter gr box.
    /// </summary>
    public string FilterGroupBox { get; set; }

    /// <summary>
    /// FilterByNameText.
    /// </summary>
    public string FilterByNameText { get; set; }

    /// <summary>
    /// FilterByViewTypesText.
    /// </summary>
    public string FilterByViewTypesText { get; set; }

    /// <summary>
    /// FilterByTemplateViews.
    /// </summary>
    public string FilterByTemplateViews { get; set; }

    /// <summary>
    /// SelectionsGroupBox.
    /// </summary>
    public string SelectionsGroupBox { get; set; }

    /// <summary>
    /// AutomaticViewSelectionText.
    /// </summary>
    public string AutomaticViewSelectionText { get; set; }

    /// <summary>
    /// SelectedViewText.
    /// </summary>
    public string SelectedViewText { get; set; }

    /// <summary>
    /// FilteredViewsGroupBox.
    /// </summary>
    public string FilteredViewsGroupBox { get; set; }

    /// <summary>
    /// OK
    /// </summary>
    public string OkButton { get; set; }

    /// <summary>
    /// Cancel
    /// </summary>
    public string CancelButton { get; set; }
  }
}
