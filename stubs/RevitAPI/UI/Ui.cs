// Stand-in for Revit's API (Autodesk.Revit.UI): ribbon, external applications and commands, UI documents, selection and task dialogs, kept in memory.
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) => Application = application;
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// MainWindowHandle defaults to IntPtr.Zero in this stub and can be set, unlike Revit,
        /// where it gives the handle of Revit's main window.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public ICollection<ElementId> ShownElementIds => Selection.Shown.ToList();
        /// <summary>
        /// ShowElements here only records the element's id in the selection's shown list, unlike
        /// Revit, which brings the element into view.
        /// </summary>
        public void ShowElements(Element element)
        {
            if (element?.IsValidObject != true) throw new Autodesk.Revit.Exceptions.ArgumentException("The element to show is not in the document.");
            Selection.Shown = new List<ElementId> { element.Id };
        }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new();
        public UIControlledApplication(ControlledApplication controlledApplication) => ControlledApplication = controlledApplication;
        public ControlledApplication ControlledApplication { get; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public void RaiseViewActivated(View previousActiveView, View currentActiveView) =>
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(previousActiveView, currentActiveView));
        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName) || _tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty or exists already.");
            _tabs[tabName] = new List<RibbonPanel>();
        }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName + ".");
            if (panels.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel exists already.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels(string tabName) => _tabs.TryGetValue(tabName, out var p) ? p.ToList() : throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName + ".");
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();
        internal RibbonPanel(string name) => Name = name;
        public string Name { get; }
        public bool Visible { get; set; } = true;
        public IList<RibbonItem> GetItems() => _items.ToList();
        private RibbonItem Make(RibbonItemData data)
        {
            if (_items.Any(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + data.Name + " exists already.");
            // Only PushButtonData is accepted here and any other item data throws, unlike Revit,
            // which also adds pulldown, split and other ribbon items.
            return data is PushButtonData p ? new PushButton(p) : throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported ribbon item.");
        }
        public RibbonItem AddItem(RibbonItemData itemData) { var item = Make(itemData); _items.Add(item); return item; }
        /// <summary>
        /// AddSeparator does nothing in this stub, unlike Revit, which adds a separator to the
        /// panel.
        /// </summary>
        public void AddSeparator() { }
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
        {
            var items = new[] { item1, item2, item3 }.Select(Make).ToList();
            _items.AddRange(items);
            return items;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) => Name = name;
        public string Name { get; }
        public string ToolTip { get; set; } = string.Empty;
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) => Text = text;
        public string Text { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Name = data.Name; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
    }

    public abstract class RibbonButton : RibbonItem
    {
        protected RibbonButton(ButtonData data) : base(data) => ItemText = data.Text;
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public enum TaskDialogResult { Close = 8 }

    public class TaskDialog
    {
        public static IList<(string Title, string MainInstruction)> Shown { get; } = new List<(string, string)>();
        /// <summary>
        /// Show records the title and instruction in Shown and returns Close without showing
        /// anything, unlike Revit, which opens a modal dialog.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            lock (Shown) Shown.Add((title, mainInstruction));
            return TaskDialogResult.Close;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly Document _doc;
        internal Selection(Document document) => _doc = document;
        internal List<ElementId> Shown { get => _doc.ShownIds; set => _doc.ShownIds = value; }
        public ICollection<ElementId> GetElementIds() => _doc.SelectedIds.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _doc.SelectedIds = elementIds.Where(id => _doc.GetElement(id) != null).ToList();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
        public ViewActivatedEventArgs(View previousActiveView, View currentActiveView) { PreviousActiveView = previousActiveView; CurrentActiveView = currentActiveView; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public Document Document => CurrentActiveView?.Document;
    }
}
