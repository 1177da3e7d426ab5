/*
 * Drives the import review dialog. It copies every entry of the model's AllSpaces list into one
 * DataTable, one row per entry, with the space's current values and the imported room's values in
 * paired Original/New columns. It then exposes filtered and sorted DataViews of that table to the
 * window. The constructor must run InitData, InitColumns, DataToTable and SetDataTableToUI in that
 * order, because each step fills what the next one reads. Sorting, manual pairing and CSV export
 * all work from these views; pairing changes the model and then rebuilds the table and views from
 * scratch instead of editing rows. The spaceRoomMapIndex column holds each row's position in
 * AllSpaces, which is how a selection is passed back to the model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using TORLENIX.RevitConnector.Enums;
using TORLENIX.RevitConnector.Interfaces.Revit;
using TORLENIX.RevitConnector.Models.Import;
using TORLENIX.RevitConnector.Resources;
using TORLENIX.RevitConnector.Utils;
using TORLENIX.RevitConnector.Utils.Comparers;
using BrivoLin.Utils;
using BrivoLin.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows.Media;
using System.Windows.Input;

namespace TORLENIX.RevitConnector.UI.ViewModels;

public class ImportSpacesWindowVM : WindowVM
{
  /// <summary>
  /// Source of all rows and target of pairing. Its AllSpaces index is the key stored in every row's
  /// spaceRoomMapIndex and elemIndex.
  /// </summary>
  private SpaceParameterUpdateModel model;

  /// <summary>
  /// Mirrors of SelectedMapSpaceRowData and SelectedMapRoomRowData, written by those setters.
  /// MapField and FindMatchingSpace read these fields and return early while the one they need is
  /// null.
  /// </summary>
  private DataRowView? selectedSpace;
  private DataRowView? selectedRoom;
  /// <summary>
  /// Master table built by InitData and filled by DataToTable. Most displayed views sit over sorted
  /// copies of it, so a change here only shows after SetDataTableToUI runs again.
  /// </summary>
  private DataTable spaceTable = default!;
  /// <summary>
  /// Change flags from the model's GetChangedColumns, stored by InitColumns.
  /// </summary>
  private SpaceChangeColumns neededColumns = default!;

  /// <summary>
  /// Gate checked by ShowRowItem. It is cleared while views are sorted, rebuilt or reselected, and
  /// set again afterwards.
  /// </summary>
  private bool isShowRowEnabled;

  /// <summary>
  /// Current sort key for each list: a bare column name means ascending, and the name with a "
  /// DESC" suffix means descending, as ApplySort reads it.
  /// </summary>
  private string ChangedSpacesSortColumn = "spaceNumber";
  private string AllSpacesSortColumn = "spaceNumber";
  private string MapSpaceSortColumn = "spaceNumber";
  private string MapRoomSortColumn = "roomNumber";

  /// <summary>
  /// Wires the commands, then builds the table, column lists and views. The row gate stays closed
  /// until the very end.
  /// </summary>
  public ImportSpacesWindowVM(SpaceParameterUpdateModel model)
  {
    this.model = model;
    IsAcceptEnabled = true;
    isShowRowEnabled = false;
    CheckAllCmd = new RelayCommand(CheckAll);
    UncheckAllCmd = new RelayCommand(UnCheckAll);
    MapFieldCmd = new RelayCommand(MapField);
    FindMatchingSpaceCmd = new RelayCommand(FindMatchingSpace);
    ExportListsCmd = new RelayCommand(ExportLists);

    selectedSpace = null;
    selectedRoom = null;
    // Order matters: InitData defines the columns DataToTable writes, InitColumns reads the
    // model's change flags, and SetDataTableToUI builds the views and count labels from the filled
    // table.
    InitData();
    InitColumns();
    DataToTable();
    SetDataTableToUI();

    // Runs after SetDataTableToUI because that method sets both tab strings to Visible. Collapsing
    // one here leaves only the error tab or only the mapping tab shown.
    if (this.model.IsGUIDControlled)
    {
      MappingTabVisible = "Collapsed";
    }
    else
    {
      ErrorTabVisible = "Collapsed";
    }

    // When errors exist, the tab index is 2 if not GUID controlled (mapping tab kept) and 1 if
    // GUID controlled (mapping tab collapsed). Without errors it is 0.
    if (ErrorDataView.Count > 0)
    {
      if (!this.model.IsGUIDControlled)
      {
        SelectedTab = 2;
      }
      else
      {
        SelectedTab = 1;
      }
    }
    else
    {
      SelectedTab = 0;
    }

    // Preselects the first unmatched space and room so the pairing commands have a selection. The
    // setters also fill selectedSpace and selectedRoom.
    if (ErrorMapSpaceDataView.Count > 0)
    {
      SelectedMapSpaceRowData = ErrorMapSpaceDataView[0];
    }
    if (ErrorMapRoomDataView.Count > 0)
    {
      SelectedMapRoomRowData = ErrorMapRoomDataView[0];
    }

    // Set last, so the gate stays closed for the whole of construction.
    isShowRowEnabled = true;
  }

  /// <summary>
  /// Creates the five views over spaceTable with their row filters and computes the count labels
  /// from those unsorted filtered views. It then swaps four of the views for sorted copies made by
  /// ApplySort with the same filter.
  /// </summary>
  private void SetDataTableToUI()
  {
    ChangedElemDataView = new DataView(spaceTable);
    ErrorDataView = new DataView(spaceTable);
    ErrorMapRoomDataView = new DataView(spaceTable);
    ErrorMapSpaceDataView = new DataView(spaceTable);
    AllElemDataView = new DataView(spaceTable);

    // A row counts as changed only if changes is true and it has no error. Isnull maps a DBNull
    // error to a marker string so the comparison still works. Rows without room information never
    // get changes set, and DBNull never equals true, so they stay out.
    ChangedElemDataView.RowFilter = "changes = true And Isnull(error, 'Null Column') = 'Null Column'";
    // Any row with error text, whatever its mapping status.
    ErrorDataView.RowFilter = "Isnull(error, 'Null Column') <> 'Null Column'";
    // Uses the status set by DataToTable: mapRoom for an imported room with no model space,
    // mapSpace for a space with no imported room.
    ErrorMapRoomDataView.RowFilter = "roomMapStatus = 'mapRoom'";
    ErrorMapSpaceDataView.RowFilter = "roomMapStatus = 'mapSpace'";

    IsAcceptEnabled = true;

    ChangedElemInfo = string.Format("{0}: {1}",
      Localizations.SpaceDialog_ChangedSpaces,
      ChangedElemDataView.Count);
    ErrorInfo = string.Format("{0}: {1}",
      Localizations.SpaceDialog_Errors,
      ErrorDataView.Count);
    // Derived, not filtered: every AllSpaces entry outside the changed view is counted, error rows
    // included. With 40 entries and 12 changed rows the label shows 28.
    UnchangedElemInfo = string.Format("{0}: {1}",
      Localizations.SpaceDialog_UnchangedSpaces,
      model.AllSpaces.Count - ChangedElemDataView.Count);
    // Both tab strings are reset to Visible on every call. The constructor collapses one of them
    // afterwards.
    MappingTabVisible = "Visible";
    ErrorTabVisible = "Visible";

    // ErrorDataView stays unsorted on spaceTable. The other four become views over new tables, so
    // they no longer share rows with spaceTable or with each other. AllElemDataView has an empty
    // filter and keeps every row.
    ChangedElemDataView = ApplySort(spaceTable, ChangedSpacesSortColumn, ChangedElemDataView.RowFilter);
    ErrorMapSpaceDataView = ApplySort(spaceTable, MapSpaceSortColumn, ErrorMapSpaceDataView.RowFilter);
    ErrorMapRoomDataView = ApplySort(spaceTable, MapRoomSortColumn, ErrorMapRoomDataView.RowFilter);
    AllElemDataView = ApplySort(spaceTable, AllSpacesSortColumn, AllElemDataView.RowFilter);
  }

  #region Bindings

  public string ChangedElemInfo
  {
    get { return PropertyValue(() => ChangedElemInfo); }
    set { SetPropertyValue(() => ChangedElemInfo, value); }
  }

  public string UnchangedElemInfo
  {
    get { return PropertyValue(() => UnchangedElemInfo); }
    set { SetPropertyValue(() => UnchangedElemInfo, value); }
  }

  public string ErrorInfo
  {
    get { return PropertyValue(() => ErrorInfo); }
    set { SetPropertyValue(() => ErrorInfo, value); }
  }

  public DataView ChangedElemDataView
  {
    get { return PropertyValue(() => ChangedElemDataView); }
    set { SetPropertyValue(() => ChangedElemDataView, value); }
  }

  public DataView ErrorDataView
  {
    get { return PropertyValue(() => ErrorDataView); }
    set { SetPropertyValue(() => ErrorDataView, value); }
  }

  public DataView ErrorMapRoomDataView
  {
    get { return PropertyValue(() => ErrorMapRoomDataView); }
    set { SetPropertyValue(() => ErrorMapRoomDataView, value); }
  }

  public DataView ErrorMapSpaceDataView
  {
    get { return PropertyValue(() => ErrorMapSpaceDataView); }
    set { SetPropertyValue(() => ErrorMapSpaceDataView, value); }
  }

  public DataView AllElemDataView
  {
    get { return PropertyValue(() => AllElemDataView); }
    set { SetPropertyValue(() => AllElemDataView, value); }
  }

  public ObservableCollection<SpaceGridColumnVM> ChangedColumnDefinitions
  {
    get { return PropertyValue(() => ChangedColumnDefinitions); }
    set { SetPropertyValue(() => ChangedColumnDefinitions, value); }
  }

  public ObservableCollection<SpaceGridColumnVM> ColumnDefinitionsAll
  {
    get { return PropertyValue(() => ColumnDefinitionsAll); }
    set { SetPropertyValue(() => ColumnDefinitionsAll, value); }
  }

  public ObservableCollection<SpaceGridColumnVM> ErrorColumnDefinitions
  {
    get { return PropertyValue(() => ErrorColumnDefinitions); }
    set { SetPropertyValue(() => ErrorColumnDefinitions, value); }
  }

  public ObservableCollection<SpaceGridColumnVM> ErrorMapSpaceColumnDefinitions
  {
    get { return PropertyValue(() => ErrorMapSpaceColumnDefinitions); }
    set { SetPropertyValue(() => ErrorMapSpaceColumnDefinitions, value); }
  }

  public ObservableCollection<SpaceGridColumnVM> ErrorMapRoomColumnDefinitions
  {
    get { return PropertyValue(() => ErrorMapRoomColumnDefinitions); }
    set { SetPropertyValue(() => ErrorMapRoomColumnDefinitions, value); }
  }

  /// <summary>
  /// Plain bound selection with no side effects; nothing in this class reads it.
  /// </summary>
  public DataRowView SelectedRowData
  {
    get { return PropertyValue(() => SelectedRowData); }
    set
    {
      SetPropertyValue(() => SelectedRowData, value);
    }
  }

  /// <summary>
  /// Besides storing the selection, keeps selectedSpace in step so the commands act on the same row
  /// the list shows.
  /// </summary>
  public DataRowView SelectedMapSpaceRowData
  {
    get { return PropertyValue(() => SelectedMapSpaceRowData); }
    set
    {
      SetPropertyValue(() => SelectedMapSpaceRowData, value);
      selectedSpace = value;
    }
  }

  /// <summary>
  /// Same as above for the room list, keeping selectedRoom in step.
  /// </summary>
  public DataRowView SelectedMapRoomRowData
  {
    get { return PropertyValue(() => SelectedMapRoomRowData); }
    set
    {
      SetPropertyValue(() => SelectedMapRoomRowData, value);
      selectedRoom = value;
    }
  }

  /// <summary>
  /// Unlike the properties above, these are plain auto-properties and don't go through
  /// SetPropertyValue.
  /// </summary>
  public bool IsAcceptEnabled { get; set; }
  public int SelectedTab { get; set; }
  public string MappingTabVisible { get; set; }
  public string ErrorTabVisible { get; set; }

  public RelayCommand CheckAllCmd { get; set; }
  public RelayCommand UncheckAllCmd { get; set; }
  public RelayCommand MapFieldCmd { get; set; }
  public RelayCommand FindMatchingSpaceCmd { get; set; }
  public RelayCommand ExportListsCmd { get; set; }

  #endregion

  /// <summary>
  /// Returns a DataView over a new table holding the rows of table ordered by column with
  /// NaturalStringComparer, filtered by filter. A " DESC" suffix selects descending order and is
  /// stripped before lookup, so "spaceName DESC" sorts by spaceName from high to low.
  /// Field&lt;string&gt; requires a string column and yields null for DBNull, which is passed to
  /// the comparer. CopyToDataTable throws when the source has no rows, so table must not be empty.
  /// </summary>
  public static DataView ApplySort(DataTable table, string column, string filter)
  {
    DataTable sortedTable = null;

    if (column.Contains("DESC"))
    {
      sortedTable = table.AsEnumerable()
        .OrderByDescending(row => row.Field<string>( column.Replace(" DESC", "")),
        new NaturalStringComparer())
        .CopyToDataTable();
    }
    else
    {
      sortedTable = table.AsEnumerable()
        .OrderBy(row => row.Field<string>(column), 
        new NaturalStringComparer())
        .CopyToDataTable();
    }

    // The filter is set on the copy's DefaultView, so the copy keeps every row while the view
    // shows only the matching ones.
    sortedTable.DefaultView.RowFilter = filter;

    return sortedTable.DefaultView;
  }

  /// <summary>
  /// Handles a header click: the sender's Name picks the list and the header's Source1 names the
  /// column. Only name and number columns sort. Clicking the current key appends " DESC", and any
  /// other click sets the plain name. Repeated clicks on spaceNumber go spaceNumber, spaceNumber
  /// DESC, then back to spaceNumber; switching to spaceName starts ascending.
  /// </summary>
  public void SortColumn(object sender, GridViewColumn clickedColumn)
  {
    // Closes the row gate while the bound view is replaced.
    isShowRowEnabled = false;

    if(sender is not ListView)
    {
      return;
    }

    if(clickedColumn.Header is not SpaceGridColumnVM)
    {
      return;
    }

    // Header text isn't used; the comparisons below expect Source1 to hold a table column name
    // such as spaceNumber.
    string header = (clickedColumn.Header as SpaceGridColumnVM).Source1.ToString();
    ListView lv = sender as ListView;

    if (lv.Name.Equals("ChangedSpacesView"))
    {
      if ((header == "spaceName") || (header == "spaceNumber"))
      {
        if (ChangedSpacesSortColumn == header)
        {
          ChangedSpacesSortColumn += " DESC";
        }
        else
        {
          ChangedSpacesSortColumn = header;
        }
        // The current RowFilter is carried over because ApplySort returns a fresh view with no
        // filter of its own.
        ChangedElemDataView = ApplySort(spaceTable, ChangedSpacesSortColumn, ChangedElemDataView.RowFilter);
      }
    }
    else if(lv.Name.Equals("AllSpacesView"))
    {
      if ((header == "spaceName") || (header == "spaceNumber"))
      {
        if (AllSpacesSortColumn == header)
        {
          AllSpacesSortColumn += " DESC";
        }
        else
        {
          AllSpacesSortColumn = header;
        }
        AllElemDataView = ApplySort(spaceTable, AllSpacesSortColumn, AllElemDataView.RowFilter);
      }
    }
    else
    {
      // Any list name other than the two above is taken as one of the mapping lists. Space columns
      // sort the space list and room columns sort the room list.
      if ((header == "spaceName") || (header == "spaceNumber"))
      {
        if (MapSpaceSortColumn == header)
        {
          MapSpaceSortColumn += " DESC";
        }
        else
        {
          MapSpaceSortColumn = header;
        }
        ErrorMapSpaceDataView = ApplySort(spaceTable, MapSpaceSortColumn, ErrorMapSpaceDataView.RowFilter);
      }
      else if ((header == "roomName") || (header == "roomNumber"))
      {
        if (MapRoomSortColumn == header)
        {
          MapRoomSortColumn += " DESC";
        }
        else
        {
          MapRoomSortColumn = header;
        }
        ErrorMapRoomDataView = ApplySort(spaceTable, MapRoomSortColumn, ErrorMapRoomDataView.RowFilter);
      }
    }

    isShowRowEnabled = true;
  }

  /// <summary>
  /// Mouse handler for the lists. It reads Content from the event source through dynamic binding,
  /// so any source whose Content holds a DataRowView works; other content is ignored.
  /// </summary>
  public void ZoomMapping(object sender, MouseButtonEventArgs e)
  {
    DataRowView? drv = ((dynamic)e.Source).Content as DataRowView;

    if (drv == null)
    {
      return;
    }

    // Forces the gate open for this one call, so the zoom runs even while a sort or rebuild has it
    // closed. The previous value is then restored.
    bool oldVal = isShowRowEnabled;
    isShowRowEnabled = true;
    ShowRowItem(drv);
    isShowRowEnabled = oldVal;
  }

  /// <summary>
  /// Selects the row's element in its document and asks Revit to show it.
  /// </summary>
  private void ShowRowItem(DataRowView? value)
  {
    if (value == null || !isShowRowEnabled)
    {
      return;
    }

    // Rows without a model space hold DBNull in elem, which the as cast turns into null.
    // IsValidObject skips elements deleted since the table was filled.
    Element e = value["elem"] as Element;
    if ((e != null) && e.IsValidObject)
    {
      // The UIDocument is built from the element's own document.
      UIDocument uiDoc = new UIDocument(e.Document);
      uiDoc.Selection.SetElementIds(new List<ElementId>() { e.Id });
      uiDoc.ShowElements(e);
    }
  }

  /// <summary>
  /// Defines the schema. Original/New pairs hold preformatted strings so both sides display alike.
  /// elemIndex and spaceRoomMapIndex both receive the row's AllSpaces index, and roomMapStatus is
  /// left null, set to mapSpace or set to mapRoom.
  /// </summary>
  private void InitData()
  {
    spaceTable = new DataTable();
    spaceTable.Columns.Add("elem", typeof(Element));
    spaceTable.Columns.Add("elemIndex", typeof(int));
    spaceTable.Columns.Add("spaceName", typeof(string));
    spaceTable.Columns.Add("spaceNumber", typeof(string));
    spaceTable.Columns.Add("spaceAreaOriginal", typeof(string));
    spaceTable.Columns.Add("spaceAreaNew", typeof(string));
    spaceTable.Columns.Add("commentsOriginal", typeof(string));
    spaceTable.Columns.Add("commentsNew", typeof(string));
    spaceTable.Columns.Add("supplyFlowOriginal", typeof(string));
    spaceTable.Columns.Add("supplyFlowNew", typeof(string));
    spaceTable.Columns.Add("returnFlowOriginal", typeof(string));
    spaceTable.Columns.Add("returnFlowNew", typeof(string));
    spaceTable.Columns.Add("heatingPowerOriginal", typeof(string));
    spaceTable.Columns.Add("heatingPowerNew", typeof(string));
    spaceTable.Columns.Add("coolingPowerOriginal", typeof(string));
    spaceTable.Columns.Add("coolingPowerNew", typeof(string));
    spaceTable.Columns.Add("supplyServiceAreaOriginal", typeof(string));
    spaceTable.Columns.Add("supplyServiceAreaNew", typeof(string));
    spaceTable.Columns.Add("returnServiceAreaOriginal", typeof(string));
    spaceTable.Columns.Add("returnServiceAreaNew", typeof(string));
    spaceTable.Columns.Add("heatingServiceAreaOriginal", typeof(string));
    spaceTable.Columns.Add("heatingServiceAreaNew", typeof(string));
    spaceTable.Columns.Add("coolingServiceAreaOriginal", typeof(string));
    spaceTable.Columns.Add("coolingServiceAreaNew", typeof(string));
    spaceTable.Columns.Add("estimatedLoadOriginal", typeof(string));
    spaceTable.Columns.Add("estimatedLoadNew", typeof(string));
    spaceTable.Columns.Add("estimatedLoadStandbyOriginal", typeof(string));
    spaceTable.Columns.Add("estimatedLoadStandbyNew", typeof(string));
    spaceTable.Columns.Add("estimatedLoadUpsOriginal", typeof(string));
    spaceTable.Columns.Add("estimatedLoadUpsNew", typeof(string));
    spaceTable.Columns.Add("mainServiceAreaOriginal", typeof(string));
    spaceTable.Columns.Add("mainServiceAreaNew", typeof(string));
    spaceTable.Columns.Add("standbyServiceAreaOriginal", typeof(string));
    spaceTable.Columns.Add("standbyServiceAreaNew", typeof(string));
    spaceTable.Columns.Add("upsServiceAreaOriginal", typeof(string));
    spaceTable.Columns.Add("upsServiceAreaNew", typeof(string));
    spaceTable.Columns.Add("numberOfPeopleOriginal", typeof(string));
    spaceTable.Columns.Add("numberOfPeopleNew", typeof(string));
    spaceTable.Columns.Add("heatingTemperatureOriginal", typeof(string));
    spaceTable.Columns.Add("heatingTemperatureNew", typeof(string));
    spaceTable.Columns.Add("coolingTemperatureOriginal", typeof(string));
    spaceTable.Columns.Add("coolingTemperatureNew", typeof(string));
    spaceTable.Columns.Add("spaceTypeOriginal", typeof(string));
    spaceTable.Columns.Add("spaceTypeNew", typeof(string));
    spaceTable.Columns.Add("note", typeof(string));
    spaceTable.Columns.Add("changes", typeof(bool));
    spaceTable.Columns.Add("error", typeof(string));
    // DataToTable always writes false to this column.
    spaceTable.Columns.Add("synch_param_isSchematicObject", typeof(bool));
    spaceTable.Columns.Add("roomNumber", typeof(string));
    spaceTable.Columns.Add("roomName", typeof(string));
    spaceTable.Columns.Add("roomMapStatus", typeof(string));
    spaceTable.Columns.Add("spaceRoomMapIndex", typeof(int));
  }

  /// <summary>
  /// Builds the column descriptions for each grid. The changed list shows number and name, then one
  /// Original/New pair per property the model reports as changed, then note. The all list shows
  /// every pair whatever changed, and the error and mapping lists use fixed columns.
  /// </summary>
  private void InitColumns()
  {
    ObservableCollection<SpaceGridColumnVM> changedColumns = new ObservableCollection<SpaceGridColumnVM>();
    changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Number, "spaceNumber"));
    changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Name, "spaceName"));

    // Index of the column about to be added, starting after number and name, so the colors land on
    // the pair just added. If only people and supply flow changed, they sit at 2 and 3, and note
    // follows at 4.
    int columnIndex = 2;
    SpaceChangeColumns columns = model.GetChangedColumns();

    if (columns.ChangedSpaceType)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_SpaceType,
        "spaceTypeOriginal", "spaceTypeNew",
        SpaceColumnType.eColSpaceType, columns.ChangedSpaceType));
      // Every pair gets the same Cornsilk and NavajoWhite colors; number, name and note keep the
      // SpaceGridColumnVM defaults.
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedNumberOfPeople)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_NumberOfPeople,
        "numberOfPeopleOriginal", "numberOfPeopleNew",
        SpaceColumnType.eColPeople, columns.ChangedNumberOfPeople));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedComments)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Comments,
        "commentsOriginal", "commentsNew",
        SpaceColumnType.eColComments, columns.ChangedComments));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedSupplyServiceArea)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_SupplyServiceArea,
        "supplyServiceAreaOriginal", "supplyServiceAreaNew",
        SpaceColumnType.eColSupplyServiceArea, columns.ChangedSupplyServiceArea));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedReturnServiceArea)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_ReturnServiceArea,
        "returnServiceAreaOriginal", "returnServiceAreaNew",
        SpaceColumnType.eColReturnServiceArea, columns.ChangedReturnServiceArea));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedHeatingServiceArea)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_HeatingServiceArea,
        "heatingServiceAreaOriginal", "heatingServiceAreaNew",
        SpaceColumnType.eColHeatingServiceArea, columns.ChangedHeatingServiceArea));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedCoolingServiceArea)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_CoolingServiceArea,
        "coolingServiceAreaOriginal", "coolingServiceAreaNew",
        SpaceColumnType.eColCoolingServiceArea, columns.ChangedCoolingServiceArea));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedMainServiceArea)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_MainServiceArea,
        "mainServiceAreaOriginal", "mainServiceAreaNew",
        SpaceColumnType.eColMainServiceArea, columns.ChangedMainServiceArea));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedStandbyServiceArea)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_StandbyServiceArea,
        "standbyServiceAreaOriginal", "standbyServiceAreaNew",
        SpaceColumnType.eColStandbyServiceArea, columns.ChangedStandbyServiceArea));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedUpsServiceArea)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_UpsServiceArea,
        "upsServiceAreaOriginal", "upsServiceAreaNew",
        SpaceColumnType.eColUpsServiceArea, columns.ChangedUpsServiceArea));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedSupplyFlow)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_SupplyAirFlow,
        "supplyFlowOriginal", "supplyFlowNew",
        SpaceColumnType.eColSupplyFlow, columns.ChangedSupplyFlow));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedReturnFlow)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_ReturnAirFlow,
        "returnFlowOriginal", "returnFlowNew",
        SpaceColumnType.eColReturnFlow, columns.ChangedReturnFlow));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedHeatingPower)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_HeatingPower,
        "heatingPowerOriginal", "heatingPowerNew",
        SpaceColumnType.eColHeatingPower, columns.ChangedHeatingPower));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedHeatingTemperature)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_HeatingTemperature,
        "heatingTemperatureOriginal", "heatingTemperatureNew",
        SpaceColumnType.eColHeatingTemperature, columns.ChangedHeatingTemperature));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedCoolingPower)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_CoolingPower,
        "coolingPowerOriginal", "coolingPowerNew",
        SpaceColumnType.eColCoolingPower, columns.ChangedCoolingPower));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedCoolingTemperature)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_CoolingTemperature,
        "coolingTemperatureOriginal", "coolingTemperatureNew",
        SpaceColumnType.eColCoolingTemperature, columns.ChangedCoolingTemperature));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedEstimatedLoad)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_EstimatedLoad,
        "estimatedLoadOriginal", "estimatedLoadNew",
        SpaceColumnType.eColEstimatedLoad, columns.ChangedEstimatedLoad));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedEstimatedLoadStandby)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_EstimatedLoadStandby,
        "estimatedLoadStandbyOriginal", "estimatedLoadStandbyNew",
        SpaceColumnType.eColEstimatedLoadStandby, columns.ChangedEstimatedLoadStandby));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }
    if (columns.ChangedEstimatedLoadUps)
    {
      changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_EstimatedLoadUps,
        "estimatedLoadUpsOriginal", "estimatedLoadUpsNew",
        SpaceColumnType.eColEstimatedLoadUps, columns.ChangedEstimatedLoadUps));
      changedColumns[columnIndex].CellColor1 = Colors.Cornsilk;
      changedColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
      columnIndex++;
    }

    changedColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Note, "note"));

    // Replaced wholesale on each call, so after MapField's rebuild the IsChecked values are those
    // of new objects, not what CheckAll or UnCheckAll set.
    ChangedColumnDefinitions = changedColumns;
    neededColumns = columns;

    ErrorColumnDefinitions = new ObservableCollection<SpaceGridColumnVM>();
    ErrorColumnDefinitions.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Number, "spaceNumber"));
    ErrorColumnDefinitions.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Name, "spaceName"));
    ErrorColumnDefinitions.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_ErrorMessage, "error"));

    ErrorMapSpaceColumnDefinitions = new ObservableCollection<SpaceGridColumnVM>();
    ErrorMapSpaceColumnDefinitions.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Number, "spaceNumber"));
    ErrorMapSpaceColumnDefinitions.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Name, "spaceName"));

    ErrorMapRoomColumnDefinitions = new ObservableCollection<SpaceGridColumnVM>();
    ErrorMapRoomColumnDefinitions.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Number, "roomNumber"));
    ErrorMapRoomColumnDefinitions.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Name, "roomName"));

    ObservableCollection<SpaceGridColumnVM> allColumns = new ObservableCollection<SpaceGridColumnVM>();
    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Number, "spaceNumber"));
    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Name, "spaceName"));
    columnIndex = 2;

    // Every pair is added here with true as the last argument, so this list doesn't depend on the
    // change flags.
    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_SpaceType,
        "spaceTypeOriginal", "spaceTypeNew",
        SpaceColumnType.eColSpaceType, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_NumberOfPeople,
      "numberOfPeopleOriginal", "numberOfPeopleNew",
      SpaceColumnType.eColPeople, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_Comments,
      "commentsOriginal", "commentsNew",
      SpaceColumnType.eColComments, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_SupplyServiceArea,
      "supplyServiceAreaOriginal", "supplyServiceAreaNew",
      SpaceColumnType.eColSupplyServiceArea, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_ReturnServiceArea,
      "returnServiceAreaOriginal", "returnServiceAreaNew",
      SpaceColumnType.eColReturnServiceArea, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_HeatingServiceArea,
      "heatingServiceAreaOriginal", "heatingServiceAreaNew",
      SpaceColumnType.eColHeatingServiceArea, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_CoolingServiceArea,
      "coolingServiceAreaOriginal", "coolingServiceAreaNew",
      SpaceColumnType.eColCoolingServiceArea, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_MainServiceArea,
      "mainServiceAreaOriginal", "mainServiceAreaNew",
      SpaceColumnType.eColMainServiceArea, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_StandbyServiceArea,
      "standbyServiceAreaOriginal", "standbyServiceAreaNew",
      SpaceColumnType.eColStandbyServiceArea, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_UpsServiceArea,
      "upsServiceAreaOriginal", "upsServiceAreaNew",
      SpaceColumnType.eColUpsServiceArea, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_SupplyAirFlow,
      "supplyFlowOriginal", "supplyFlowNew",
      SpaceColumnType.eColSupplyFlow, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_ReturnAirFlow,
      "returnFlowOriginal", "returnFlowNew",
      SpaceColumnType.eColReturnFlow, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_HeatingPower,
      "heatingPowerOriginal", "heatingPowerNew",
      SpaceColumnType.eColHeatingPower, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_HeatingTemperature,
      "heatingTemperatureOriginal", "heatingTemperatureNew",
      SpaceColumnType.eColHeatingTemperature, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_CoolingPower,
      "coolingPowerOriginal", "coolingPowerNew",
      SpaceColumnType.eColCoolingPower, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_CoolingTemperature,
      "coolingTemperatureOriginal", "coolingTemperatureNew",
      SpaceColumnType.eColCoolingTemperature, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_EstimatedLoad,
      "estimatedLoadOriginal", "estimatedLoadNew",
      SpaceColumnType.eColEstimatedLoad, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_EstimatedLoadStandby,
      "estimatedLoadStandbyOriginal", "estimatedLoadStandbyNew",
      SpaceColumnType.eColEstimatedLoadStandby, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    allColumns.Add(new SpaceGridColumnVM(Localizations.SpaceDialog_EstimatedLoadUps,
      "estimatedLoadUpsOriginal", "estimatedLoadUpsNew",
      SpaceColumnType.eColEstimatedLoadUps, true));
    allColumns[columnIndex].CellColor1 = Colors.Cornsilk;
    allColumns[columnIndex].CellColor2 = Colors.NavajoWhite;
    columnIndex++;

    ColumnDefinitionsAll = allColumns;
  }

  /// <summary>
  /// Appends one row per AllSpaces entry at the same index. It fills current values from the model
  /// space and imported values from the room information, then the error and mapping status that
  /// decide which views show the row.
  /// </summary>
  private void DataToTable()
  {
    // The scope lives for the whole loop, and the space service taken from it supplies each
    // space's number and name.
    using var scope = RevitConnector.ServiceProvider.CreateScope();
    var revitSpaceService = scope.ServiceProvider.GetRequiredService<IRevitSpaceService>();
    var modelSpace = model.AllSpaces;

    for (int i = 0; i < modelSpace.Count; i++)
    {
      Space? s = modelSpace[i].Space;
      SpaceRoomInformation? sri = modelSpace[i].Sri;
      SpaceChangeColumns? sc = modelSpace[i].Sc;
      bool newSpace = modelSpace[i].NewSpace;

      DataRow row = spaceTable.NewRow();
      row["synch_param_isSchematicObject"] = false;
      // Both indexes equal i, the key back into AllSpaces used by FindMatchingSpace and MapField.
      row["spaceRoomMapIndex"] = i;
      row["elemIndex"] = i;

      if (s != null)
      {
        (string number, string name) = revitSpaceService.GetNumberAndName(s);
        row["elem"] = s;
        row["spaceName"] = name;
        row["spaceNumber"] = number;
        // Revit returns internal units, which are converted to square meters, liters per second
        // and watts here. {0,12:F2} gives two decimals right-aligned in 12 characters, so 3.14159
        // becomes "        3.14", using the current culture's decimal separator.
        row["spaceAreaOriginal"] = string.Format("{0,12:F2}", UnitUtils.ConvertFromInternalUnits(s.Area, UnitTypeId.SquareMeters));
        row["supplyFlowOriginal"] = string.Format("{0,12:F2}", UnitUtils.ConvertFromInternalUnits(s.DesignSupplyAirflow, UnitTypeId.LitersPerSecond));
        row["returnFlowOriginal"] = string.Format("{0,12:F2}", UnitUtils.ConvertFromInternalUnits(s.DesignReturnAirflow, UnitTypeId.LitersPerSecond));
        row["heatingPowerOriginal"] = string.Format("{0,12:F2}", UnitUtils.ConvertFromInternalUnits(s.DesignHeatingLoad, UnitTypeId.Watts));
        row["coolingPowerOriginal"] = string.Format("{0,12:F2}", UnitUtils.ConvertFromInternalUnits(s.DesignCoolingLoad, UnitTypeId.Watts));
        row["numberOfPeopleOriginal"] = string.Format("{0,12:F2}", s.NumberofPeople); //Revit number of people is a double...
        // The string readers take string.Empty as their default. The double readers below take a
        // target unit, watts or Celsius, and 0.0 as their default.
        string spaceType = RevitParameterUtils.GetStringParameter(s, ParameterId.SpaceType, string.Empty);
        row["spaceTypeOriginal"] = spaceType;
        string comments = RevitParameterUtils.GetStringParameter(s, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, string.Empty);
        row["commentsOriginal"] = comments;
        string serviceAreaSAIR = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaSupplyAir, string.Empty);
        row["supplyServiceAreaOriginal"] = serviceAreaSAIR;
        string serviceAreaRAIR = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaReturnAir, string.Empty);
        row["returnServiceAreaOriginal"] = serviceAreaRAIR;
        string serviceAreaHeating = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaHeating, string.Empty);
        row["heatingServiceAreaOriginal"] = serviceAreaHeating;
        string serviceAreaCooling = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaCooling, string.Empty);
        row["coolingServiceAreaOriginal"] = serviceAreaCooling;
        double estLoad = RevitParameterUtils.GetDoubleParameter(s, ParameterId.EstimatedLoad, UnitTypeId.Watts, 0.0);
        row["estimatedLoadOriginal"] = string.Format("{0,12:F2}", estLoad);
        double estLoadStandby = RevitParameterUtils.GetDoubleParameter(s, ParameterId.EstimatedLoadStandby, UnitTypeId.Watts, 0.0);
        row["estimatedLoadStandbyOriginal"] = string.Format("{0,12:F2}", estLoadStandby);
        double estLoadUps = RevitParameterUtils.GetDoubleParameter(s, ParameterId.EstimatedLoadUps, UnitTypeId.Watts, 0.0);
        row["estimatedLoadUpsOriginal"] = string.Format("{0,12:F2}", estLoadUps);
        string serviceAreaMain = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaElecMain, string.Empty);
        row["mainServiceAreaOriginal"] = serviceAreaMain;
        string serviceAreaStandby = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaElecStandby, string.Empty);
        row["standbyServiceAreaOriginal"] = serviceAreaStandby;
        string serviceAreaUps = RevitParameterUtils.GetStringParameter(s, ParameterId.ServiceAreaElecUps, string.Empty);
        row["upsServiceAreaOriginal"] = serviceAreaUps;
        double heatingTemperature = RevitParameterUtils.GetDoubleParameter(s, ParameterId.DesignTemperatureHeating, UnitTypeId.Celsius, 0.0);
        row["heatingTemperatureOriginal"] = string.Format("{0,12:F2}", heatingTemperature);
        double coolingTemperature = RevitParameterUtils.GetDoubleParameter(s, ParameterId.DesignTemperatureCooling, UnitTypeId.Celsius, 0.0);
        row["coolingTemperatureOriginal"] = string.Format("{0,12:F2}", coolingTemperature);
      }
      else
      {
        // Missing model space; this text may be replaced further down.
        row["error"] = Localizations.Error_SpaceNotInModel;
      }

      // Imported side: room information goes into the New columns in the same display format as
      // the Original side.
      if (sri != null)
      {
        row["roomName"] = sri.name;
        row["roomNumber"] = sri.number;
        if (s == null)
        {
          // With no model space, the imported name fills spaceName so the row still shows a name
          // in the error list.
          row["spaceName"] = sri.name;
        }
        row["spaceAreaNew"] = string.Format("{0,12:F2}", sri.area_m2);
        row["supplyFlowNew"] = string.Format("{0,12:F2}", sri.supplyAirflow);
        row["returnFlowNew"] = string.Format("{0,12:F2}", sri.returnAirflow);
        row["heatingPowerNew"] = string.Format("{0,12:F2}", sri.heatingPower);
        row["coolingPowerNew"] = string.Format("{0,12:F2}", sri.coolingPower);
        row["heatingTemperatureNew"] = string.Format("{0,12:F2}", sri.heatingTemperature);
        row["coolingTemperatureNew"] = string.Format("{0,12:F2}", sri.coolingTemperature);
        row["supplyServiceAreaNew"] = sri.supplyServiceArea;
        row["returnServiceAreaNew"] = sri.returnServiceArea;
        row["heatingServiceAreaNew"] = sri.heatingServiceArea;
        row["coolingServiceAreaNew"] = sri.coolingServiceArea;
        row["estimatedLoadNew"] = string.Format("{0,12:F2}", sri.elecLoadMain);
        row["estimatedLoadStandbyNew"] = string.Format("{0,12:F2}", sri.elecLoadStandby);
        row["estimatedLoadUpsNew"] = string.Format("{0,12:F2}", sri.elecLoadUps);
        row["mainServiceAreaNew"] = sri.mainServiceArea;
        row["standbyServiceAreaNew"] = sri.standbyServiceArea;
        row["upsServiceAreaNew"] = sri.upsServiceArea;
        row["numberOfPeopleNew"] = string.Format("{0,12:F2}", sri.numberOfPeople);
        row["spaceTypeNew"] = sri.spaceType;
        row["commentsNew"] = sri.comments;
        // changes is set only here: true when any compared property differs or the entry is a new
        // space. Rows without room information leave it DBNull.
        row["changes"] = sc.Value.HasSome || newSpace;
      }
      else
      {
        // A space with no imported room is an error and a candidate in the space mapping list.
        // When neither side exists, this text replaces the missing-space error and the row still
        // gets mapSpace.
        row["error"] = Localizations.Error_SpaceNotInEarly;
        row["roomMapStatus"] = "mapSpace";
      }

      // An imported room with no model space goes to the room mapping list and keeps the
      // missing-space error set above.
      if (sri != null && s == null)
      {
        row["roomName"] = sri.name;
        row["roomNumber"] = sri.number;
        row["roomMapStatus"] = "mapRoom";
      }

      // The entry's own error and note, when non-empty, override any text set above.
      if (modelSpace[i].Error.Length > 0)
      {
        row["error"] = modelSpace[i].Error;
      }
      if (modelSpace[i].Note.Length > 0)
      {
        row["note"] = modelSpace[i].Note;
      }

      spaceTable.Rows.Add(row);
    }
  }

  /// <summary>
  /// Asks the model for the room matching the selected space and selects that row in the room
  /// mapping list. A result of -1 means no match and shows a message instead.
  /// </summary>
  private void FindMatchingSpace(object o)
  {
    if(selectedSpace == null)
    {
      return;
    }

    isShowRowEnabled = false;
    try
    {
      int spaceIndex = (int)selectedSpace["spaceRoomMapIndex"];

      int matchIndex = model.FindMathcingRoom(spaceIndex);
      if (matchIndex == -1)
      {
        System.Windows.Forms.MessageBox.Show(Localizations.Error_NoMatchingSpace);
      }
      else
      {
        // Searches the sorted room view by spaceRoomMapIndex, because the model returns an
        // AllSpaces index, not a view position. If no row carries that index, the selection is
        // left as it was.
        for (int i = 0; i < ErrorMapRoomDataView.Count; i++)
        {
          DataRowView drv = ErrorMapRoomDataView[i];
          int spaceRoomMapIndex = (int)drv["spaceRoomMapIndex"];
          if (spaceRoomMapIndex == matchIndex)
          {
            SelectedMapRoomRowData = ErrorMapRoomDataView[i];
            break;
          }
        }
      }
    }
    catch (Exception)
    {
    }

    // Reached on every path past the null check, including after a swallowed exception.
    isShowRowEnabled = true;
  }

  /// <summary>
  /// Pairs the selected space row with the selected room row in the model, then rebuilds
  /// everything. The views are sorted copies and can't pick up the model change by themselves.
  /// </summary>
  private void MapField(object o)
  {
    if(selectedRoom == null || selectedSpace == null)
    {
      return;
    }

    isShowRowEnabled = false;

    // The first argument comes from the space selection and the second from the room selection.
    int roomIndex = (int)selectedSpace["spaceRoomMapIndex"];
    int spaceIndex = (int)selectedRoom["spaceRoomMapIndex"];

    // Must run before the rebuild, since DataToTable reads the updated AllSpaces entries.
    model.MapRoomToSpace(roomIndex, spaceIndex);

    // Clear removes rows but keeps the schema, so InitData isn't rerun. InitColumns runs again
    // because the change flags may differ after pairing.
    spaceTable.Clear();
    InitColumns();
    DataToTable();
    // SetDataTableToUI also resets both tab visibility strings to Visible.
    SetDataTableToUI();

    // The old selections point into discarded views, so the first remaining rows are selected.
    if (ErrorMapSpaceDataView.Count > 0)
    {
      SelectedMapSpaceRowData = ErrorMapSpaceDataView[0];
    }
    if (ErrorMapRoomDataView.Count > 0)
    {
      SelectedMapRoomRowData = ErrorMapRoomDataView[0];
    }

    isShowRowEnabled = true;
  }

  /// <summary>
  /// Writes the two unmatched lists to a CSV file the user chooses, separated by semicolons. The
  /// file holds a header and the space rows, a blank line, then a header and the imported room
  /// rows, each in its view's current filter and sort order.
  /// </summary>
  private void ExportLists(object o)
  {
    SaveFileDialog sfd = new SaveFileDialog();
    sfd.Filter = Localizations.SpaceDialog_CsvFileType + "|*.csv";
    sfd.Title = Localizations.SpaceDialog_SaveCsvTitle;
    sfd.ShowDialog();
    // The dialog result isn't read. A cancelled dialog leaves FileName empty, which ends the
    // export here.
    if (string.IsNullOrEmpty(sfd.FileName))
    {
      return;
    }

    using FileStream fs = (FileStream)sfd.OpenFile();

    // Every piece goes through AddText, and values are written as stored, without quoting or
    // escaping.
    AddText(fs, Localizations.SpaceDialog_SpaceNumber + ";" + Localizations.SpaceDialog_SpaceName + "\n");
    for (int i = 0; i < ErrorMapSpaceDataView.Count; i++)
    {
      AddText(fs, string.Format("{0};{1}\n", ErrorMapSpaceDataView[i]["spaceNumber"], ErrorMapSpaceDataView[i]["spaceName"]));

    }
    AddText(fs, $"\n{Localizations.SpaceDialog_ImportedSpaceNumber};{Localizations.SpaceDialog_ImportedSpaceName}\n");
    for (int i = 0; i < ErrorMapRoomDataView.Count; i++)
    {
      AddText(fs, string.Format("{0};{1}\n", ErrorMapRoomDataView[i]["roomNumber"], ErrorMapRoomDataView[i]["roomName"]));
    }
    fs.Flush();
  }

  /// <summary>
  /// Encodes each piece as UTF-8 and writes it at the stream's current position. GetBytes never
  /// emits the preamble, so no byte-order mark is written even though the encoder is created with
  /// one enabled.
  /// </summary>
  private void AddText(FileStream fs, string value)
  {
    byte[] info = new UTF8Encoding(true).GetBytes(value);
    fs.Write(info, 0, info.Length);
  }

  /// <summary>
  /// Sets IsChecked on every column of the changed list, number, name and note included; the all
  /// list is untouched.
  /// </summary>
  private void CheckAll(object o)
  {
    foreach (SpaceGridColumnVM scVM in ChangedColumnDefinitions)
    {
      scVM.IsChecked = true;
    }
  }

  /// <summary>
  /// Clears IsChecked on the same columns CheckAll sets.
  /// </summary>
  private void UnCheckAll(object o)
  {
    foreach (SpaceGridColumnVM scVM in ChangedColumnDefinitions)
    {
      scVM.IsChecked = false;
    }
  }
}
