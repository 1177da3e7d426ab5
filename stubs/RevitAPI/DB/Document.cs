// Stand-in for Revit's API (Autodesk.Revit.DB documents): an in-memory model of elements by id, transactions with undo, collectors and filters.
using System.IO;
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        private readonly SortedDictionary<long, Element> _elements = new();
        private readonly List<Action> _undo = new();
        private long _nextId = 1;
        internal int OpenScopes;
        internal Transaction OpenTransaction;
        private readonly Dictionary<(long, long), PlanTopology> _planTopologies = new();

        public Document() : this(null) { }
        public Document(Application application)
        {
            Application = application ?? new Application();
            Create = new Autodesk.Revit.Creation.Document(this);
            FamilyCreate = new Autodesk.Revit.Creation.FamilyItemFactory(this);
            ParameterBindings = new BindingMap(this);
            Phases.Append(new Phase(this) { Name = "Existing" });
            Phases.Append(new Phase(this) { Name = "New Construction" });
            ActiveProjectLocation = new ProjectLocation(this) { Name = "Internal" };
            new BasePoint(this, false);
            new BasePoint(this, true);
            new ProjectInfo(this);
        }

        public Application Application { get; }
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = string.Empty;
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public View ActiveView { get; set; }
        public PhaseArray Phases { get; } = new PhaseArray();
        public ProjectLocation ActiveProjectLocation { get; set; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate { get; }
        public Settings Settings { get; } = new Settings();
        public BindingMap ParameterBindings { get; }
        internal List<ElementId> SelectedIds = new(), ShownIds = new();

        internal IEnumerable<Element> AllElements => _elements.Values.ToList();
        private readonly Dictionary<Type, object> _singletons = new();
        internal T Singleton<T>() where T : new() => _singletons.TryGetValue(typeof(T), out var o) ? (T)o : (T)(_singletons[typeof(T)] = new T());

        internal void Add(Element element)
        {
            var id = _nextId++;
            element.AssignId(new ElementId(id));
            _elements[id] = element;
            Record(() => _elements.Remove(id));
        }

        internal void Record(Action undo)
        {
            if (OpenScopes > 0) _undo.Add(undo);
        }

        internal int UndoMark => _undo.Count;

        internal void UndoTo(int mark)
        {
            for (int i = _undo.Count - 1; i >= mark; i--) _undo[i]();
            _undo.RemoveRange(mark, _undo.Count - mark);
        }

        internal void CloseScope()
        {
            if (--OpenScopes == 0) _undo.Clear();
        }

        internal bool Contains(Element element) => element?.Id != null && _elements.TryGetValue(element.Id.Value, out var e) && ReferenceEquals(e, element);

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            var queue = new Queue<Element>(elementIds.Select(GetElement).Where(e => e != null));
            if (queue.Count != elementIds.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element to delete is not in the document.");
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                if (!_elements.ContainsKey(e.Id.Value)) continue;
                _elements.Remove(e.Id.Value);
                var id = e.Id.Value;
                Record(() => _elements[id] = e);
                deleted.Add(e.Id);
                e.OnDeleted();
                foreach (var dependent in _elements.Values.Where(d => d.DependsOn(e)).ToList()) queue.Enqueue(dependent);
            }
            return deleted;
        }

        /// <summary>
        /// Does nothing here, while Revit's Regenerate updates the model's elements and geometry.
        /// </summary>
        public void Regenerate() { }
        public void Dispose() { }
        // A family document stays with its family here (EditFamily hands the same one back), so closing frees nothing.
        public bool Close(bool saveModified) => true;

        internal readonly List<(ElementId LevelId, BuiltInCategory Category, List<ModelCurve> Curves)> SeparationLoops = new();
        internal IEnumerable<PlanCircuit> CircuitsOf(Level level, Phase phase, bool spaces) =>
            (_planTopologies.TryGetValue((level.Id.Value, phase?.Id.Value ?? -1), out var t) ? t.Circuits : Enumerable.Empty<PlanCircuit>())
            .Concat(SeparationLoops.Where(l => l.LevelId == level.Id && (spaces || l.Category == BuiltInCategory.OST_RoomSeparationLines) && l.Curves.All(c => c.IsValidObject))
                .Select(l => new PlanCircuit(new List<IList<BoundarySegment>> { l.Curves.Select(c => new BoundarySegment(c.GeometryCurve, c.Id)).ToList() })));
        public PlanTopology get_PlanTopology(Level level, Phase phase) => new PlanTopology(level, phase, CircuitsOf(level, phase, false).ToList());
        public void SetPlanTopology(Level level, Phase phase, IList<PlanCircuit> circuits) =>
            _planTopologies[(level.Id.Value, phase?.Id.Value ?? -1)] = new PlanTopology(level, phase, circuits);

        /// <summary>
        /// There is no check for an open transaction here, while Revit throws when EditFamily is
        /// called while the document is modifiable.
        /// </summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (IsFamilyDocument || loadedFamily == null || !loadedFamily.IsEditable)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not editable.");
            return loadedFamily.FamilyDocument ??= new Document(Application) { IsFamilyDocument = true, Title = loadedFamily.Name };
        }

        /// <summary>
        /// The file is never read here. Any existing path yields a family named after the file,
        /// with one symbol of the same name. A family that is already loaded stays unchanged even
        /// when the options accept the reload. Revit loads the family's content from the file and
        /// reloads it in that case.
        /// </summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            if (OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Cannot load a family outside a transaction.");
            if (!File.Exists(filename))
                throw new Autodesk.Revit.Exceptions.FileArgumentNotFoundException("The family file " + filename + " does not exist.");
            var name = Path.GetFileNameWithoutExtension(filename);
            family = _elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (family != null)
            {
                if (familyLoadOptions == null || !familyLoadOptions.OnFamilyFound(true, out _)) return false;
                return true;
            }
            family = new Family(this) { Name = name };
            new FamilySymbol(this, family) { Name = name };
            return true;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        public Transaction(Document document) : this(document, null) { }
        public Transaction(Document document, string name) { _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document)); Name = name; }
        public string Name { get; set; }
        public TransactionStatus GetStatus() => Status;
        internal TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Start()
        {
            if (Status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            if (string.IsNullOrEmpty(Name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has no name.");
            _doc.OpenTransaction = this;
            _doc.OpenScopes++;
            _mark = _doc.UndoMark;
            return Status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => Commit(_options);
        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            var accessor = new FailuresAccessor(_doc);
            if (options?.Preprocessor != null && options.Preprocessor.PreprocessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack)
                return RollBack();
            End();
            return Status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack() => RollBack(_options);
        public TransactionStatus RollBack(FailureHandlingOptions options)
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.UndoTo(_mark);
            End();
            return Status = TransactionStatus.RolledBack;
        }
        private void End() { _doc.OpenTransaction = null; _doc.CloseScope(); }
        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Clone();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        public SubTransaction(Document document) => _doc = document;
        public TransactionStatus GetStatus() => Status;
        internal TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _doc.OpenScopes++;
            _mark = _doc.UndoMark;
            return Status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _doc.CloseScope();
            return Status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _doc.UndoTo(_mark);
            _doc.CloseScope();
            return Status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private int _mark;
        public TransactionGroup(Document document, string name) { _doc = document; Name = name; }
        public string Name { get; set; }
        public TransactionStatus GetStatus() => Status;
        internal TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public TransactionStatus Start()
        {
            if (Status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has already been started.");
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open in the document.");
            _doc.OpenScopes++;
            _mark = _doc.UndoMark;
            return Status = TransactionStatus.Started;
        }
        private TransactionStatus Close(TransactionStatus status)
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not been started.");
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction of the group is still open.");
            if (status == TransactionStatus.RolledBack) _doc.UndoTo(_mark);
            _doc.CloseScope();
            return Status = status;
        }
        public TransactionStatus Commit() => Close(TransactionStatus.Committed);
        /// <summary>
        /// Closes the group exactly as Commit does, while Revit's Assimilate also merges the
        /// group's transactions into a single undo item.
        /// </summary>
        public TransactionStatus Assimilate() => Close(TransactionStatus.Committed);
        public TransactionStatus RollBack() => Close(TransactionStatus.RolledBack);
        public void Dispose() { if (Status == TransactionStatus.Started && _doc.OpenTransaction == null) RollBack(); }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithRollBack }
    public enum FailureSeverity { Warning, Error }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        internal bool ClearAfterRollback, ForcedModalHandling = true;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool forced) { ForcedModalHandling = forced; return this; }
        internal FailureHandlingOptions Clone() => (FailureHandlingOptions)MemberwiseClone();
    }

    public class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        internal FailureMessageAccessor(FailureSeverity severity, string description) { _severity = severity; Description = description; }
        internal string Description { get; }
        public FailureSeverity GetSeverity() => _severity;
    }

    public class FailuresAccessor
    {
        private readonly Document _doc;
        internal FailuresAccessor(Document doc) => _doc = doc;
        public IList<FailureMessageAccessor> GetFailureMessages() => _doc.Application.PendingFailures.ToList();
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
            _doc.Application.PendingFailures.Remove(failure);
        }
    }

    public abstract class ElementFilter : IDisposable
    {
        public abstract bool PassesFilter(Element element);
        public void Dispose() { }
    }
    public abstract class ElementQuickFilter : ElementFilter { }
    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> Filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) => Filters = filters.ToList();
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly ElementId _categoryId;
        public ElementCategoryFilter(BuiltInCategory category) => _categoryId = new ElementId(category);
        public override bool PassesFilter(Element e) => e.Category?.Id == _categoryId;
    }

    public class ExtensibleStorageFilter : ElementQuickFilter
    {
        private readonly Guid _schemaGuid;
        public ExtensibleStorageFilter(Guid schemaGuid) => _schemaGuid = schemaGuid;
        public override bool PassesFilter(Element e) => e.HasEntityOf(_schemaGuid);
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] { filter1, filter2 }) { }
        public override bool PassesFilter(Element e) => Filters.Any(f => f.PassesFilter(e));
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _doc;
        private readonly List<Func<Element, bool>> _conditions = new();
        public FilteredElementCollector(Document document)
        {
            _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        }
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _conditions.Add(e => e is not ElementType && e is not View && !view.IsHidden(e));
        }
        private FilteredElementCollector Where(Func<Element, bool> condition) { _conditions.Add(condition); return this; }
        public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public IList<Element> ToElements() => this.ToList();
        /// <summary>
        /// With no condition added, this enumerates every element, while Revit's collector throws
        /// an InvalidOperationException when iterated before any filter is applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _doc.AllElements.Where(e => _conditions.All(c => c(e))).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.ArgumentException("The document is not workshared.");
            owner = document.GetElement(elementId)?.CheckedOutBy ?? string.Empty;
            return string.IsNullOrEmpty(owner) ? CheckoutStatus.NotOwned
                : owner == document.Application.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
    }

    public static class ExportUtils
    {
        public static Guid GetExportId(Document document, ElementId elementId)
        {
            var element = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            var bytes = Guid.Parse(element.UniqueId.Substring(0, 36)).ToByteArray();
            var id = (uint)elementId.Value;
            bytes[12] ^= (byte)(id >> 24); bytes[13] ^= (byte)(id >> 16); bytes[14] ^= (byte)(id >> 8); bytes[15] ^= (byte)id;
            return new Guid(bytes);
        }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation) => document.GetElement(elementId).Location?.Move(translation);
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle) => document.GetElement(elementId).Location?.Rotate(axis, angle);
    }
}
