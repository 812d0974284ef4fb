/*
 * Stand-in for the Revit API's model: a document that keeps the elements created in it under
 * numbered ids, elements with their stored entities, and transactions that must be open to change
 * the document and that take back what was changed in them (elements added or deleted, values set)
 * when they are rolled back.
 */
namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public ElementId(BuiltInParameter parameter) : this((long)parameter) { }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new(-1);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public partial class Element
    {
        internal readonly Dictionary<Guid, ExtensibleStorage.Entity> entities = [];
        internal object MemberwiseCloneElement() { var copy = (Element)MemberwiseClone(); if (Location is LocationCurve c) copy.Location = new LocationCurve(c.Curve.Clone()); return copy; }
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = "";
        public virtual string Name { get; set; } = "";
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public bool IsValidObject => Document != null && Document.elements.ContainsKey(Id.Value);
        /// <summary>
        /// Always null in this stub, so no element has extents. Revit returns the element's box in
        /// the view, and null only when there is none.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;
        /// <summary>
        /// Always an empty collection here, whatever the options ask for. Revit returns the
        /// element's geometry.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => new();

        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            entities.TryGetValue(schema.GUID, out var entity) ? entity : new ExtensibleStorage.Entity();

        public bool SetEntity(ExtensibleStorage.Entity entity)
        {
            Document.CheckModifiable();
            entities[entity.Schema.GUID] = entity;
            return true;
        }

        public bool DeleteEntity(ExtensibleStorage.Schema schema)
        {
            Document.CheckModifiable();
            return entities.Remove(schema.GUID);
        }
    }

    public partial class ElementType : Element { }

    public class Level : Element
    {
        public double Elevation { get; set; }
        /// <summary>
        /// Here it is the same as Elevation. In Revit the two can differ, depending on the level
        /// type's elevation base.
        /// </summary>
        public double ProjectElevation => Elevation;
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal readonly List<GeometryObject> objects = [];
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A model. It is modifiable only while one of its transactions is open.</summary>
    public class Document
    {
        internal readonly SortedDictionary<long, Element> elements = [];
        private long nextId = 100000;
        internal Transaction openTransaction;
        public bool IsModifiable { get; internal set; }
        /// <summary>
        /// Always false in this stub. Revit reports true for a document opened read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsFamilyDocument { get; internal set; }
        internal readonly BasePoint[] basePoints = new BasePoint[2];
        internal TransactionGroup openGroup;
        public string Title { get; set; } = "Project";
        public ApplicationServices.Application Application { get; internal set; } = new();
        public Creation.Document Create => new(this);
        public Creation.FamilyItemFactory FamilyCreate => new(this);
        public FamilyManager FamilyManager { get; } = new();
        public Family OwnerFamily { get; internal set; }
        public View ActiveView { get; set; }
        internal readonly List<FailureMessage> failures = [];
        internal readonly BindingMap bindings = new();
        private readonly Dictionary<ElementTypeGroup, ElementId> defaultTypes = [];
        public BindingMap ParameterBindings => bindings;
        public bool IsLinked { get; internal set; }
        public ProjectInfo ProjectInformation { get; } = new() { UniqueId = Guid.NewGuid().ToString() };
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) => defaultTypes.TryGetValue(group, out var id) ? id : ElementId.InvalidElementId;
        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId id) { CheckModifiable(); defaultTypes[group] = id; }

        /// <summary>Revit writes the model file; the stand-in keeps only its path.</summary>
        public void SaveAs(string path, SaveAsOptions options) => saved[path] = this;
        internal static readonly Dictionary<string, Document> saved = [];
        public static Document Open(string path) => saved.TryGetValue(path, out var document) ? document : throw new Exceptions.ArgumentException("The model cannot be found.");
        /// <summary>
        /// Always true here, even after Close. Revit gives false for a closed document.
        /// </summary>
        public bool IsValidObject => true;
        public Settings Settings => new(this);

        /// <summary>A rectangular opening cut through a wall between two points.</summary>
        internal Opening NewOpening(Wall wall, XYZ first, XYZ second) => AddElement(new Opening { Host = wall, LevelId = wall.LevelId });

        /// <summary>Rendering views to image files is Revit's; the stand-in makes none.</summary>
        public void ExportImage(ImageExportOptions options) { }

        /// <summary>A copy of an element from another document, moved by the transform.</summary>
        internal ElementId Copy(Element element, Transform transform)
        {
            var copy = (Element)element.MemberwiseCloneElement();
            AddElement(copy);
            Move(copy, transform);
            return copy.Id;
        }

        internal void Move(Element element, Transform transform)
        {
            Changed(element);
            if (element.Location is LocationCurve curve) curve.Curve = curve.Curve.CreateTransformed(transform);
        }

        internal void CheckModifiable()
        {
            if (!IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("The document can be changed only inside an open transaction.");
        }

        /// <summary>Adds a newly made element to the model, giving it an id and a unique id.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            CheckModifiable();
            element.Document = this;
            element.Id = new ElementId(nextId++);
            element.UniqueId = Guid.NewGuid() + "-" + element.Id.Value.ToString("x8");
            elements[element.Id.Value] = element;
            Record(() => elements.Remove(element.Id.Value));
            openTransaction?.added.Add(element.Id);
            return element;
        }

        public Element GetElement(ElementId id) => id is not null && elements.TryGetValue(id.Value, out var element) ? element : null;
        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(element => element.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference is null ? null : GetElement(reference.ElementId);

        /// <summary>All elements of the document, in id order.</summary>
        public IEnumerable<Element> Elements => elements.Values;

        /// <summary>
        /// Only the given element is removed, and only its id comes back. Revit also deletes the
        /// elements that depend on it and returns all their ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            CheckModifiable();
            if (!elements.TryGetValue(id.Value, out var element)) throw new Exceptions.ArgumentException("The element does not exist in the document.");
            elements.Remove(id.Value);
            Record(() => elements[id.Value] = element);
            return [id];
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.SelectMany(Delete).ToList();

        /// <summary>
        /// Only checks that a transaction is open. Revit regenerates the model here.
        /// </summary>
        public bool Regenerate() { CheckModifiable(); return true; }

        /// <summary>Keeps how to take back a change (an element added, deleted or changed), for when the open transaction is rolled back.</summary>
        internal void Record(Action undo) { CheckModifiable(); openTransaction?.undo.Add(undo); }

        /// <summary>Notes an element changed in the open transaction, for the updaters and DocumentChanged when it commits.</summary>
        internal void Changed(Element element)
        {
            CheckModifiable();
            if (openTransaction != null && !openTransaction.added.Contains(element.Id) && !openTransaction.modified.Contains(element.Id)) openTransaction.modified.Add(element.Id);
        }

        /// <summary>Takes back the recorded changes from the given one on, latest first, and forgets them.</summary>
        internal static void TakeBack(List<Action> undo, int from = 0)
        {
            for (int i = undo.Count - 1; i >= from; i--) undo[i]();
            undo.RemoveRange(from, undo.Count - from);
        }

        /// <summary>Family files are Revit's own format, which this stand-in cannot read: nothing is loaded.</summary>
        public bool LoadFamily(string fileName, out Family family) { CheckModifiable(); family = null; return false; }
        /// <summary>
        /// Empties the element table and ignores saveModified. Revit saves the document before
        /// closing when saveModified is true.
        /// </summary>
        public void Close(bool saveModified) => elements.Clear();
        /// <summary>
        /// The message is only added to a list and nothing is done with it. Revit's PostFailure
        /// returns a key for the message and processes the failure when the transaction ends.
        /// </summary>
        public void PostFailure(FailureMessage message) => failures.Add(message);

        /// <summary>A family document with the family's forms, for editing.</summary>
        public Document EditFamily(Family family) => family.source ?? throw new Exceptions.ArgumentException("The family cannot be edited.");

        /// <summary>
        /// Loads this family document into another document as a family with one symbol per family
        /// type; the symbol's geometry is the document's forms and extrusions.
        /// </summary>
        public Family LoadFamily(Document target)
        {
            if (!IsFamilyDocument) throw new Exceptions.InvalidOperationException("Only a family document can be loaded.");
            target.CheckModifiable();
            var family = target.AddElement(new Family { Name = Title, source = this, FamilyCategory = OwnerFamily.FamilyCategory });
            var geometry = new GeometryElement();
            foreach (var element in Elements) geometry.objects.AddRange(element.get_Geometry(new Options()).OfType<Solid>());
            foreach (var type in FamilyManager.types.DefaultIfEmpty(new FamilyType(Title)))
                family.symbols.Add(target.AddElement(new FamilySymbol { Name = type.Name, Family = family, Category = family.FamilyCategory, geometry = geometry }).Id);
            return family;
        }
    }

    /// <summary>The document's categories, with the built-in ones the add-ins use.</summary>
    public class Settings
    {
        internal Settings(Document document) { }
        public IEnumerable<Category> Categories => Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Select(c => new Category(c));
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        internal readonly List<Action> undo = [];
        internal readonly List<ElementId> added = [], modified = [];
        /// <summary>
        /// Kept only so that callers can read back what they set. Commit never calls the
        /// preprocessor or looks at posted failures, whereas Revit runs failure processing,
        /// preprocessor included, while committing.
        /// </summary>
        private FailureHandlingOptions options = new();

        public Transaction(Document document, string name) { this.document = document; Name = name; }
        public string Name { get; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            if (document.openTransaction != null) throw new Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            document.openTransaction = this;
            document.IsModifiable = true;
            return Status = TransactionStatus.Started;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions value) => options = value;

        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            // As Revit does, the updaters whose triggers the changes meet run inside the transaction, and DocumentChanged follows the commit.
            var (added, modified) = (this.added.Where(id => document.GetElement(id) != null).ToList(), this.modified.Where(id => document.GetElement(id) != null).ToList());
            UpdaterRegistry.Run(document, added, modified);
            document.openGroup?.undo.AddRange(undo);
            Close();
            Status = TransactionStatus.Committed;
            ApplicationServices.ControlledApplication.RaiseDocumentChanged(document, added, modified);
            return Status;
        }

        /// <summary>Takes back what the transaction changed: elements added go, elements deleted come back.</summary>
        public TransactionStatus RollBack()
        {
            if (Status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            Document.TakeBack(undo);
            Close();
            return Status = TransactionStatus.RolledBack;
        }

        private void Close()
        {
            document.openTransaction = null;
            document.IsModifiable = false;
        }

        public void Dispose()
        {
            if (Status == TransactionStatus.Started) RollBack();
        }
    }

    /// <summary>Groups transactions so that they can be taken back together.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private TransactionGroup outer;
        internal readonly List<Action> undo = [];
        public TransactionGroup(Document document, string name) { this.document = document; Name = name; }
        public TransactionStatus GetStatus() => Status;
        public string Name { get; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        /// <summary>
        /// Starts even while a transaction is open. Revit refuses to start a group inside an open
        /// transaction.
        /// </summary>
        public TransactionStatus Start()
        {
            outer = document.openGroup;
            document.openGroup = this;
            return Status = TransactionStatus.Started;
        }

        private TransactionStatus Close(TransactionStatus status)
        {
            if (Status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction group has not been started.");
            document.openGroup = outer;
            if (status == TransactionStatus.Committed) outer?.undo.AddRange(undo);
            return Status = status;
        }

        public TransactionStatus Commit() => Close(TransactionStatus.Committed);
        /// <summary>
        /// Behaves the same as Commit here: the group's undo steps pass to any outer group. Revit's
        /// Assimilate merges the group's transactions into one undoable step.
        /// </summary>
        public TransactionStatus Assimilate() => Close(TransactionStatus.Committed);

        /// <summary>Takes back what the group's committed transactions changed.</summary>
        public TransactionStatus RollBack()
        {
            Document.TakeBack(undo);
            return Close(TransactionStatus.RolledBack);
        }

        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    /// <summary>A part of the open transaction that can be taken back alone.</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private int undoMark;
        public SubTransaction(Document document) { this.document = document; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            var open = document.openTransaction ?? throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            undoMark = open.undo.Count;
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => Status = TransactionStatus.Committed;

        public TransactionStatus RollBack()
        {
            Document.TakeBack(document.openTransaction.undo, undoMark);
            return Status = TransactionStatus.RolledBack;
        }

        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor FailuresPreprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { FailuresPreprocessor = preprocessor; return this; }
        public bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetClearAfterRollback(bool value) { ClearAfterRollback = value; return this; }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public class FailureMessageAccessor
    {
        internal FailureSeverity severity;
        internal string description = "";
        public FailureSeverity GetSeverity() => severity;
        public string GetDescriptionText() => description;
    }

    public class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> messages = [];
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        /// <summary>
        /// Removes any message, whatever its severity. Revit's DeleteWarning accepts only warnings.
        /// </summary>
        public void DeleteWarning(FailureMessageAccessor message) => messages.Remove(message);
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }

    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class InvalidObjectException : InvalidOperationException
    {
        public InvalidObjectException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
}
