/*
 * Turns an operation result into a two-pane report model. CreateItemLists walks the messages once,
 * making a message row for each and an element row per element and message id, deactivating
 * duplicates and counting severities; both panes are views over that one list. The primary pane
 * shows either messages or elements, filtered by the severity toggles, and its current item drives
 * what the secondary pane shows: the elements hit by the selected message, or the messages about
 * the selected element. Selecting an element row stores its id in ShowElementId, and
 * ShowElementCommand raises ShowElementRequested so a listener can act on it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

using TORLENIX.RevitConnector.Utils.Comparers;
using TORLENIX.QuariLia.Common.Utils;

using BrivoLin.Utils;
using BrivoLin.ViewModels;

namespace TORLENIX.RevitConnector.UI.ViewModels.Report
{
    public class ReportVM : VMBase
    {
        #region Attributes...
        /// <summary>
        /// Keyed by ReportItemVM.ToString, text plus id; the first message row per key stays active
        /// and later ones are hidden.
        /// </summary>
        private readonly Dictionary<string, ReportItemVM> _nonDuplicateMessages = new Dictionary<string, ReportItemVM>();
        /// <summary>
        /// Keyed by element id; holds the one active element row per element, the one with the
        /// highest severity seen so far.
        /// </summary>
        private readonly Dictionary<long, ElementReportItemVM> _nonDuplicateElements = new Dictionary<long, ElementReportItemVM>();

        #endregion //Attributes...

        #region Constructors...
        public ReportVM(OperationResult result)
        {
            Action<object> shwElemCmd = ShowElementCmdExecute;
            ShowElementCommand = new RelayCommand(shwElemCmd);

            // Lists and counts must exist before the flags below, which read the counts.
            CreateItemLists(result);
            ElementListShown = false;
            // Each severity present is shown; its toggle is enabled only when some other severity
            // is also present, since hiding the only kind would empty the list. Example: 2 errors,
            // 0 warnings, 3 infos turns on ShowErrors and ShowInfos, enables both their toggles,
            // and leaves the warning flags untouched.
            if (ErrorCount > 0)
            {
                ShowErrors = true;
                if (InfoCount>0 || WarningCount>0)
                    ErrorEnabled = true;
            }
            if (WarningCount > 0)
            {
                ShowWarnings = true;
                if(ErrorCount>0 || InfoCount >0)
                    WarningEnabled = true;
            }

            if (InfoCount > 0)
            {
                ShowInfos = true;
                if (ErrorCount > 0 || WarningCount > 0)
                    InfoEnabled = true;
            }
            CollapseIfEmpty = false;
        }

        #endregion //Constructors...

        #region Events...
        public event EventHandler ShowElementRequested;
        #endregion //Events...

        #region Properties...
        public ListCollectionView PrimaryList
        {
            get { return PropertyValue(() => PrimaryList); }
            set { SetPropertyValue(() => PrimaryList, value); }
        }
        public ListCollectionView SecondaryList
        {
            get { return PropertyValue(() => SecondaryList); }
            set { SetPropertyValue(() => SecondaryList, value); }
        }
        public bool ErrorEnabled
        {
            get => PropertyValue(() => ErrorEnabled);
            set => SetPropertyValue(() => ErrorEnabled, value);
        }
        public bool WarningEnabled
        {
            get => PropertyValue(() => WarningEnabled);
            set => SetPropertyValue(() => WarningEnabled, value);
        }
        public bool InfoEnabled
        {
            get => PropertyValue(() => InfoEnabled);
            set => SetPropertyValue(() => InfoEnabled, value);
        }
        public int ErrorCount
        {
            get => PropertyValue(() => ErrorCount);
            set => SetPropertyValue(() => ErrorCount, value);
        }
        public int WarningCount
        {
            get => PropertyValue(() => WarningCount);
            set => SetPropertyValue(() => WarningCount, value);
        }
        public int InfoCount
        {
            get => PropertyValue(() => InfoCount);
            set => SetPropertyValue(() => InfoCount, value);
        }
        public bool ShowElement
        {
            get { return PropertyValue(() => ShowElement); }
            set { SetPropertyValue(() => ShowElement, value); }
        }

        public long ShowElementId
        {
            get { return PropertyValue(() => ShowElementId); }
            set { SetPropertyValue(() => ShowElementId, value); }
        }
        public bool CollapseIfEmpty
        {
            get { return PropertyValue(() => CollapseIfEmpty); }
            set { SetPropertyValue(() => CollapseIfEmpty, value); }
        }

        /// <summary>
        /// Counts include duplicate messages, so this is false whenever any non-empty message was
        /// reported, even if every row is filtered out.
        /// </summary>
        public bool IsEmpty
        {
            get { return ErrorCount + WarningCount + InfoCount == 0; }
        }

        /// <summary>
        /// Hidden only when there is nothing to report and CollapseIfEmpty is set.
        /// </summary>
        public bool IsVisible
        {
            get { return !IsEmpty || !CollapseIfEmpty; }
        }

        public RelayCommand ShowElementCommand { get; set; }
        /// <summary>
        /// True puts element rows in the primary pane and their messages in the secondary one;
        /// false the reverse. Both filters read this, so both views are refreshed on a real change.
        /// </summary>
        public bool ElementListShown
        {
            get => PropertyValue(() => ElementListShown);
            set
            {
                var prev = PropertyValue(() => ElementListShown);
                SetPropertyValue(() => ElementListShown, value);
                if (prev != value)
                {
                    PrimaryList?.Refresh();
                    SecondaryList?.Refresh();
                }
            }
        }
        /// <summary>
        /// Severity toggles affect only the primary filter; the secondary pane is reached through
        /// the primary selection, so it is not refreshed here.
        /// </summary>
        public bool ShowErrors
        {
            get => PropertyValue(() => ShowErrors);
            set
            {
                var prev = PropertyValue(() => ShowErrors);
                SetPropertyValue(() => ShowErrors, value);
                if (prev != value)
                {
                    PrimaryList?.Refresh();
                }
            }
        }
        public bool ShowWarnings
        {
            get => PropertyValue(() => ShowWarnings);
            set
            {
                var prev = PropertyValue(() => ShowWarnings);
                SetPropertyValue(() => ShowWarnings, value);
                if (prev != value)
                {
                    PrimaryList?.Refresh();
                }
            }
        }
        public bool ShowInfos
        {
            get => PropertyValue(() => ShowInfos);
            set
            {
                var prev = PropertyValue(() => ShowInfos);
                SetPropertyValue(() => ShowInfos, value);
                if (prev != value)
                {
                    PrimaryList?.Refresh();
                }
            }
        }

        #endregion //Properties...

        #region Methods...
        /// <summary>
        /// The secondary filter compares against PrimaryList.CurrentItem, so it must be refreshed
        /// on every primary selection change; element rows also update ShowElementId.
        /// </summary>
        private void OnPrimarySelectionChanged(object sender, EventArgs args)
        {
            if (PrimaryList?.CurrentItem != null)
            {
                var item = PrimaryList.CurrentItem as ReportItemVM;
                // Role 1 is an element row; message rows leave ShowElementId as it was.
                if(item?.Role == 1)
                    ShowElementId = item.ElementReference;
                SecondaryList?.Refresh();
            }
        }

        private void OnSecondarySelectionChanged(object sender, EventArgs args)
        {
            if (SecondaryList?.CurrentItem != null)
            {
                var item = SecondaryList.CurrentItem as ReportItemVM;
                if(item?.Role == 1)
                    ShowElementId = item.ElementReference;
            }
        }

        /// <summary>
        /// Three tests in order: the row's role must match the current mode, inactive duplicates
        /// are dropped, then it must match a severity whose toggle is on. A row of another type
        /// never passes.
        /// </summary>
        private bool PrimaryListFilter(object item)
        {
            if (item == null) return false;
            if (item is ReportItemVM reportItem)
            {
                if (!ElementListShown && reportItem.Role != 0)
                    return false;
                if (ElementListShown && reportItem.Role != 1)
                    return false;
                if (!reportItem.IsActive)
                    return false;
                if (ShowErrors && reportItem.IsError)
                    return true;
                if (ShowWarnings && reportItem.IsWarning)
                    return true;
                if (ShowInfos && reportItem.IsInfo)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Shows rows related to the primary pane's current row, and nothing when it has none.
        /// </summary>
        private bool SecondaryListFilter(object item)
        {
            bool res = false;
            ReportItemVM reportItem = null, primaryItem = null;
            try
            {
                if (item == null) return false;
                if (PrimaryList?.CurrentItem == null) return false;
                reportItem = item as ReportItemVM;
                primaryItem = PrimaryList.CurrentItem as ReportItemVM;
                if (reportItem == null || primaryItem == null) return false;
                // Element mode: message rows about the same element, matched by ElementReference;
                // messages with no element (0) never match.
                if (ElementListShown)
                {
                    if (reportItem.Role != 0) return false;
                    if (reportItem.ElementReference != 0)
                    {
                        res = reportItem.ElementReference == primaryItem.ElementReference;
                        return res;
                    }
                    return false;
                }
                
                // Message mode: element rows created for the same message id, since an element row
                // carries the message ident as its Id. Unlike the primary filter, inactive rows
                // are not excluded here.
                if (reportItem.Role != 1) return false;
                res = reportItem.Id == primaryItem.Id;
                return res;
            }
            finally
            {
                // Runs on every exit, including early returns; a selected row that is filtered out
                // and does not share the primary row's Id is deselected so no selection lingers on
                // a hidden row.
                if (!res && reportItem != null && reportItem.IsSelected && primaryItem?.Id != reportItem.Id)
                    reportItem.IsSelected = false;
            }
        }

        /// <summary>
        /// ShowElement is true only while handlers of ShowElementRequested run, so they can tell a
        /// show request apart; ShowElementId holds the target chosen by selection.
        /// </summary>
        private void ShowElementCmdExecute(object parameter)
        {
            ShowElement = true;
            ShowElementRequested?.Invoke(this, EventArgs.Empty);
            ShowElement = false;
        }

        /// <summary>
        /// Every non-empty message yields one message row and, if it references a valid element,
        /// possibly one element row; all go into one shared list.
        /// </summary>
        private void CreateItemLists(OperationResult result)
        {
            List<ReportItemVM> items = new List<ReportItemVM>();
            // Key "elementId-ident" merges repeated messages of one id on one element into a
            // single element row; e.g. element 4711 with ident 12 gives "4711-12".
            Dictionary<string, ElementReportItemVM> itemsDict = new Dictionary<string, ElementReportItemVM>();
            foreach (ResultMessage msg in result)
            {
                if (msg.IsEmpty)
                    continue;

                // A code of 0 or -1 is replaced by the text's hash so messages without a code
                // still group by identical text; String.GetHashCode is randomized per process, so
                // these ids are stable within one run only.
                int ident = msg.Code;
                if (ident == 0 || ident == -1)
                {
                    if (!string.IsNullOrEmpty(msg.Message))
                    {
                        ident = msg.Message.GetHashCode();
                    }
                }
                
                long msgElemRef = 0;
                // Only live elements get an element row; other references leave msgElemRef at 0.
                if (msg.Reference is Element { IsValidObject: true } elem)
                {
                    bool newElementDict = false;
                    msgElemRef = elem.Id.Value;
                    string elementMessageKey = msgElemRef.ToString();
                    elementMessageKey += "-";
                    elementMessageKey += ident.ToString();
                    ElementReportItemVM elementItem;
                    if (itemsDict.ContainsKey(elementMessageKey))
                    {
                        elementItem = itemsDict[elementMessageKey];
                        // Severity only escalates: info can become warning, info or warning can
                        // become error, never the reverse.
                        if (msg.IsWarning && elementItem.IsInfo)
                        {
                            elementItem.IsWarning = true;
                        }
                        else if (msg.IsError && (elementItem.IsInfo || elementItem.IsWarning))
                        {
                            elementItem.IsError = true;
                        }
                    }
                    else
                    {
                        string label = elem.Name;
                        string panelName = null;
                        // For an ElectricalSystem in this category the label gets the panel name
                        // in parentheses, e.g. name "A" with panel "P1" gives "A (P1)", and the
                        // panel name also goes to Text3; with no panel name it reads "A ()".
                        if (elem.Category is {Id.Value: (long)BuiltInCategory.OST_ElectricalCircuit})
                        {
                            if (elem is ElectricalSystem es)
                            {
                                var stb = new System.Text.StringBuilder();
                                stb.Append(elem.Name);
                                stb.Append(" (");
                                if (es.PanelName != null)
                                {
                                    panelName = es.PanelName;
                                    stb.Append(es.PanelName);
                                }
                                stb.Append(")");
                                label = stb.ToString();
                            }
                        }

                        // Id is the message ident and ElementReference the element id, which is
                        // what SecondaryListFilter matches on in each mode.
                        elementItem = new ElementReportItemVM(label, ident, elem);
                        elementItem.Role = 1;
                        if (elem.Category != null)
                            elementItem.Text2 = elem.Category.Name;
                        if (panelName != null)
                            elementItem.Text3 = panelName;
                        if (msg.IsError)
                        {
                            elementItem.IsError = true;
                        }
                        else if (msg.IsWarning)
                        {
                            elementItem.IsWarning = true;
                        }

                        items.Add(elementItem);
                        itemsDict.Add(elementMessageKey, elementItem);
                        newElementDict = true;
                    }

                    // Only newly created rows compete for the per-element slot; escalation of an
                    // existing row above is not compared again. The higher severity wins and the
                    // loser is deactivated; on a tie the earlier row stays, e.g. an info row then
                    // a warning row for a different message on the same element leaves only the
                    // warning row active.
                    if (newElementDict && _nonDuplicateElements.ContainsKey(msgElemRef))
                    {
                        ElementReportItemVM existingElementItem = _nonDuplicateElements[msgElemRef];
                        if (elementItem.IsWarning && existingElementItem.IsInfo || elementItem.IsError && (existingElementItem.IsInfo || existingElementItem.IsWarning))
                        {
                            _nonDuplicateElements.Remove(msgElemRef);
                            existingElementItem.IsActive = false;
                            _nonDuplicateElements.Add(msgElemRef, elementItem);
                        }
                        else
                        {
                            elementItem.IsActive = false;
                        }
                    }
                    else if (newElementDict)
                        _nonDuplicateElements.Add(msgElemRef, elementItem);
                }

                // Every message gets a row, duplicates included, and counts include duplicates
                // too; messages that are neither error nor warning stay info.
                ReportItemVM messageItem = new ReportItemVM(msg.Message, ident, msgElemRef);
                messageItem.Role = 0;
                if (msg.IsError)
                {
                    messageItem.IsError = true;
                    ErrorCount++;
                }
                else if (msg.IsWarning)
                {
                    messageItem.IsWarning = true;
                    WarningCount++;
                }
                else
                    InfoCount++;

                items.Add(messageItem);

                // The duplicate test uses text plus ident, so the same text with a different code
                // is kept as a separate row.
                string messageKey = messageItem.ToString();
                if (!_nonDuplicateMessages.ContainsKey(messageKey))
                    _nonDuplicateMessages.Add(messageKey, messageItem);
                else
                    messageItem.IsActive = false;
            }

            // Both views wrap the same list. The primary view sorts itself by Role then Text1; the
            // secondary view follows the list order left by ReportItemComparer.
            PrimaryList = new ListCollectionView(items);
            PrimaryList.SortDescriptions.Add(new("Role", System.ComponentModel.ListSortDirection.Ascending));
            PrimaryList.SortDescriptions.Add(new("Text1", System.ComponentModel.ListSortDirection.Ascending));
            items.Sort(new ReportItemComparer());
            SecondaryList = new ListCollectionView(items);
            // Selection handlers keep ShowElementId and the secondary pane in step with the
            // current items.
            PrimaryList.CurrentChanged += OnPrimarySelectionChanged;
            SecondaryList.CurrentChanged += OnSecondarySelectionChanged;

            PrimaryList.Filter = PrimaryListFilter;
            SecondaryList.Filter = SecondaryListFilter;

        }
        #endregion //Methods...
    }
}
