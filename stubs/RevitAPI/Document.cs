// Stand-in di Revit (stubs/): documento, transazioni, raccoglitore e filtri. Modello in memoria, non l'API reale.
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

/// <summary>Documento: elementi in una lista, categorie condivise, legami dei parametri, transazione attiva.</summary>
public class Document
{
    private readonly List<Element> _elements = new();
    private readonly Dictionary<long, Element> _byId = new();
    private readonly Dictionary<BuiltInCategory, Category> _categories = new();
    private long _nextId = 1000;

    /// <summary>Hook: documento con le sole informazioni di progetto, registrato nell'applicazione data o in una nuova.</summary>
    public Document(string title = "", Application application = null)
    {
        Title = title ?? "";
        Application = application ?? new Application();
        Application.Register(this);
        ParameterBindings = new BindingMap(this);
        ProjectInformation = Add(new ProjectInfo { Name = "Informazioni sul progetto" });
    }

    public string Title { get; set; }
    public string PathName { get; set; } = "";
    public bool IsFamilyDocument { get; set; }
    public bool IsLinked { get; set; }
    /// <summary>Vero mentre una <see cref="Transaction"/> e' avviata.</summary>
    public bool IsModifiable => ActiveTransaction is not null;
    public ProjectInfo ProjectInformation { get; }
    /// <summary>Null all'inizio (hook: impostabile).</summary>
    public View ActiveView { get; set; }
    /// <summary>Le fasi nell'ordine di aggiunta (cronologico).</summary>
    public PhaseArray Phases => new(_elements.OfType<Phase>());
    public Application Application { get; }
    public BindingMap ParameterBindings { get; }

    public Element GetElement(ElementId id) => id is null ? null : _byId.GetValueOrDefault(id.Value);
    public Element GetElement(string uniqueId) => string.IsNullOrEmpty(uniqueId) ? null : _elements.FirstOrDefault(e => e.UniqueId == uniqueId);

    /// <summary>Hook: aggiunge l'elemento con id (dato o nuovo), UniqueId (se vuoto), documento e categoria
    /// (data, o la predefinita della classe: Wall → Muri, SpatialElement → Locali, Phase, View, ViewSheet...).</summary>
    public T Add<T>(T element, BuiltInCategory? category = null, long? id = null) where T : Element
    {
        var value = id ?? _nextId;
        if (element.Document is not null || _byId.ContainsKey(value))
            throw new Exceptions.ArgumentException($"Elemento gia' in un documento o id {value} gia' usato.");
        _nextId = Math.Max(_nextId, value + 1);
        (element.Id, element.Document) = (new ElementId(value), this);
        if (string.IsNullOrEmpty(element.UniqueId)) element.UniqueId = $"{Guid.NewGuid():D}-{value:x8}";
        var bic = category ?? element switch
        {
            Wall => BuiltInCategory.OST_Walls,
            SpatialElement => BuiltInCategory.OST_Rooms,
            Phase => BuiltInCategory.OST_Phases,
            ProjectInfo => BuiltInCategory.OST_ProjectInformation,
            ViewSheet => BuiltInCategory.OST_Sheets,
            ViewSchedule => BuiltInCategory.OST_Schedules,
            View => BuiltInCategory.OST_Views,
            RevitLinkInstance => BuiltInCategory.OST_RvtLinks,
            _ => (BuiltInCategory?)null,
        };
        element.Category = bic is BuiltInCategory c ? Category.GetCategory(this, c) : null;
        _elements.Add(element);
        _byId[value] = element;
        return element;
    }

    /// <summary>Elimina l'elemento e le istanze che ospita; restituisce gli id eliminati.</summary>
    public ICollection<ElementId> Delete(ElementId elementId)
    {
        var element = GetElement(elementId) ?? throw new Exceptions.ArgumentException($"L'elemento {elementId} non esiste.");
        var deleted = element.GetDependentElements(null).Append(element.Id).ToList();
        foreach (var e in deleted.Select(GetElement))
        {
            _elements.Remove(e);
            _byId.Remove(e.Id.Value);
            e.Document = null;
        }
        return deleted;
    }

    internal IEnumerable<Element> Elements => _elements;
    internal Transaction ActiveTransaction { get; set; }

    internal Category CategoryOf(BuiltInCategory bic, Func<BuiltInCategory, Category> create)
        => _categories.TryGetValue(bic, out var category) ? category : _categories[bic] = create(bic);

    /// <summary>Come la ModificationOutsideTransactionException di Revit.</summary>
    internal void RequireTransaction()
    {
        if (!IsModifiable) throw new Exceptions.ApplicationException($"Il documento '{Title}' si modifica solo dentro una transazione avviata.");
    }

    /// <summary>Istantanea per RollBack: elenco degli elementi, loro stato, legami dei parametri.</summary>
    internal Action Capture()
    {
        var (elements, bindings) = (_elements.ToList(), ParameterBindings.Capture());
        var states = elements.Select(e => e.CaptureState()).ToList();
        return () =>
        {
            _elements.ForEach(e => e.Document = null);
            _elements.Clear();
            _byId.Clear();
            foreach (var e in elements)
            {
                e.Document = this;
                _elements.Add(e);
                _byId[e.Id.Value] = e;
            }
            states.ForEach(restore => restore());
            bindings();
        };
    }
}

/// <summary>Documenti aperti (non generico).</summary>
public class DocumentSet : IEnumerable
{
    private readonly List<Document> _items;
    internal DocumentSet(IEnumerable<Document> items) { _items = items.ToList(); }
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

/// <summary>Parametro di IExternalCommand.Execute (vuoto).</summary>
public class ElementSet { }

/// <summary>Fasi in ordine cronologico (non generico).</summary>
public class PhaseArray : IEnumerable
{
    private readonly List<Phase> _items;
    internal PhaseArray(IEnumerable<Phase> items) { _items = items.ToList(); }
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

/// <summary>Transazione: Start fotografa il documento, RollBack (o Dispose senza Commit) lo ripristina.
/// Una sola transazione per documento alla volta; Commit/RollBack solo dopo Start.</summary>
public class Transaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private Action _restore;

    public Transaction(Document document, string name) { (_document, Name) = (document ?? throw new ArgumentNullException(nameof(document)), name); }

    internal string Name { get; }

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized || _document.ActiveTransaction is not null)
            throw new Exceptions.ApplicationException("Transazione gia' avviata, o un'altra e' in corso sul documento.");
        _restore = _document.Capture();
        _document.ActiveTransaction = this;
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit() => End(TransactionStatus.Committed);

    public TransactionStatus RollBack()
    {
        if (_status == TransactionStatus.Started) _restore();
        return End(TransactionStatus.RolledBack);
    }

    /// <summary>Vero dopo Start (anche se poi conclusa).</summary>
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }

    private TransactionStatus End(TransactionStatus status)
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.ApplicationException("La transazione non e' avviata.");
        (_restore, _document.ActiveTransaction) = (null, null);
        return _status = status;
    }
}

/// <summary>Raccoglitore di elementi; come in Revit, enumerarlo senza filtri e' un errore.</summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _document;
    private readonly View _view;
    private readonly List<Func<Element, bool>> _filters = new();

    public FilteredElementCollector(Document document) { _document = document; }

    /// <summary>Elementi visibili nella vista: con categoria, non nascosti, niente tipi/viste/fasi/ProjectInfo/retini.</summary>
    public FilteredElementCollector(Document document, ElementId viewId) : this(document)
    {
        _view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException($"{viewId} non e' una vista del documento.");
    }

    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.Value == (long)category);
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);

    public IEnumerator<Element> GetEnumerator()
    {
        if (_filters.Count == 0) throw new Exceptions.ApplicationException("Il raccoglitore non ha filtri: Revit non permette di enumerarlo.");
        return _document.Elements.Where(e => (_view is null || VisibleInView(e)) && _filters.All(f => f(e))).ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private bool VisibleInView(Element e)
        => e.Category is not null && !e.IsHidden(_view) && e is not (ElementType or View or Phase or ProjectInfo or FillPatternElement);

    private FilteredElementCollector Where(Func<Element, bool> filter)
    {
        _filters.Add(filter);
        return this;
    }
}

/// <summary>Filtro di elementi, valutato con <see cref="PassesFilter"/>.</summary>
public abstract class ElementFilter
{
    private protected ElementFilter() { }
    public bool PassesFilter(Element element) => Passes(element);
    private protected abstract bool Passes(Element element);
}

/// <summary>Elementi il cui riquadro interseca il contorno (bordi inclusi).</summary>
public class BoundingBoxIntersectsFilter : ElementFilter
{
    private readonly Outline _outline;
    public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }
    private protected override bool Passes(Element e) => e.get_BoundingBox(null) is BoundingBoxXYZ box && _outline.Intersects(box.Min, box.Max);
}

public class ElementCategoryFilter : ElementFilter
{
    private readonly BuiltInCategory _category;
    public ElementCategoryFilter(BuiltInCategory category) { _category = category; }
    private protected override bool Passes(Element e) => e.Category?.Id.Value == (long)_category;
}

public class LogicalOrFilter : ElementFilter
{
    private readonly ElementFilter _first, _second;
    public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { (_first, _second) = (filter1, filter2); }
    private protected override bool Passes(Element e) => _first.PassesFilter(e) || _second.PassesFilter(e);
}

/// <summary>Impostazioni di area e volume, una per documento.</summary>
public class AreaVolumeSettings
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, AreaVolumeSettings> _byDocument = new();
    private AreaVolumeSettings() { }
    /// <summary>Se il progetto calcola i volumi dei locali (hook: impostabile, falso all'inizio).</summary>
    public bool ComputeVolumes { get; set; }
    public static AreaVolumeSettings GetAreaVolumeSettings(Document document) => _byDocument.GetValue(document, _ => new AreaVolumeSettings());
}
