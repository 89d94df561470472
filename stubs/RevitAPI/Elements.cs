// Stand-in di Revit (stubs/): id, categorie, elementi e loro sottoclassi. Modello in memoria, non l'API reale.
using System.Globalization;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

/// <summary>Id di un elemento (long, come da Revit 2024+), con uguaglianza per valore.</summary>
public class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) { Value = id; }
    public long Value { get; }
    public static ElementId InvalidElementId { get; } = new(-1);
    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 4 }

/// <summary>Categorie predefinite (valori negativi come in Revit: conta che <c>Category.Id.Value == (long)bic</c>).</summary>
public enum BuiltInCategory : long
{
    INVALID = -1,
    OST_Walls = -2000011, OST_Windows = -2000014, OST_Doors = -2000023, OST_Floors = -2000032,
    OST_Roofs = -2000035, OST_Ceilings = -2000038, OST_Furniture = -2000080, OST_Columns = -2000100,
    OST_Stairs = -2000120, OST_Railings = -2000126, OST_GenericModel = -2000151, OST_Rooms = -2000160,
    OST_CurtainWallPanels = -2000170, OST_ElevationMarks = -2000200, OST_Grids = -2000220,
    OST_Levels = -2000240, OST_Views = -2000279, OST_Viewers = -2000346, OST_Schedules = -2000573,
    OST_Phases = -2000890, OST_RvtLinks = -2001352, OST_StructuralFoundation = -2001300,
    OST_StructuralFraming = -2001320, OST_StructuralColumns = -2001330, OST_Sheets = -2003100,
    OST_ProjectInformation = -2003101,
}

/// <summary>Categoria: una sola istanza per categoria e per documento (<see cref="GetCategory"/>).</summary>
public class Category
{
    private static readonly Dictionary<BuiltInCategory, string> _names = new()
    {
        [BuiltInCategory.OST_Walls] = "Muri", [BuiltInCategory.OST_Windows] = "Finestre", [BuiltInCategory.OST_Doors] = "Porte",
        [BuiltInCategory.OST_Floors] = "Pavimenti", [BuiltInCategory.OST_Roofs] = "Tetti", [BuiltInCategory.OST_Ceilings] = "Controsoffitti",
        [BuiltInCategory.OST_Furniture] = "Arredi", [BuiltInCategory.OST_Columns] = "Pilastri", [BuiltInCategory.OST_Stairs] = "Scale",
        [BuiltInCategory.OST_Railings] = "Ringhiere", [BuiltInCategory.OST_GenericModel] = "Modelli generici",
        [BuiltInCategory.OST_Rooms] = "Locali", [BuiltInCategory.OST_CurtainWallPanels] = "Pannelli di facciata continua",
        [BuiltInCategory.OST_ElevationMarks] = "Simboli di prospetto", [BuiltInCategory.OST_Grids] = "Griglie",
        [BuiltInCategory.OST_Levels] = "Livelli", [BuiltInCategory.OST_Views] = "Viste", [BuiltInCategory.OST_Viewers] = "Visualizzatori",
        [BuiltInCategory.OST_Schedules] = "Abachi", [BuiltInCategory.OST_Phases] = "Fasi", [BuiltInCategory.OST_RvtLinks] = "Collegamenti RVT",
        [BuiltInCategory.OST_StructuralFoundation] = "Fondazioni strutturali", [BuiltInCategory.OST_StructuralFraming] = "Telaio strutturale",
        [BuiltInCategory.OST_StructuralColumns] = "Pilastri strutturali", [BuiltInCategory.OST_Sheets] = "Tavole",
        [BuiltInCategory.OST_ProjectInformation] = "Informazioni sul progetto",
    };

    private Category(BuiltInCategory bic)
    {
        (BuiltInCategory, Id) = (bic, new ElementId((long)bic));
        Name = _names.TryGetValue(bic, out var name) ? name : bic.ToString();
        CategoryType = bic switch
        {
            BuiltInCategory.OST_Levels or BuiltInCategory.OST_Grids or BuiltInCategory.OST_Viewers
                or BuiltInCategory.OST_ElevationMarks => CategoryType.Annotation,
            BuiltInCategory.OST_Views or BuiltInCategory.OST_Schedules or BuiltInCategory.OST_Sheets
                or BuiltInCategory.OST_Phases or BuiltInCategory.OST_ProjectInformation => CategoryType.Internal,
            _ => CategoryType.Model,
        };
    }

    public ElementId Id { get; }
    public string Name { get; }
    public CategoryType CategoryType { get; }
    public BuiltInCategory BuiltInCategory { get; }

    /// <summary>La categoria del documento (sempre la stessa istanza per documento).</summary>
    public static Category GetCategory(Document document, BuiltInCategory categoryId)
        => document.CategoryOf(categoryId, bic => new Category(bic));
}

/// <summary>Elemento del modello: costruibile nei test e aggiunto con <see cref="Document.Add{T}"/>.</summary>
public class Element
{
    private readonly List<Parameter> _parameters = new();
    private readonly Dictionary<BuiltInParameter, Parameter> _builtIns = new();
    private readonly Dictionary<Definition, Parameter> _bound = new();
    private readonly Dictionary<Guid, Entity> _entities = new();
    private ElementId _typeId = ElementId.InvalidElementId;

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    /// <summary>Generato da <see cref="Document.Add{T}"/> se vuoto (hook: impostabile prima).</summary>
    public string UniqueId { get; set; } = "";
    public string Name { get; set; } = "";
    public Category Category { get; internal set; }
    public Document Document { get; internal set; }
    /// <summary><see cref="LocationCurve"/> o <see cref="LocationPoint"/> (hook: impostabile).</summary>
    public Location Location { get; set; }
    public bool ViewSpecific { get; set; }
    public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
    public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Parametri visibili: quelli di <see cref="AddParameter"/> e i condivisi legati alla categoria.</summary>
    public ParameterSet Parameters => new(VisibleParameters());
    public Parameter LookupParameter(string name) => VisibleParameters().FirstOrDefault(p => p.Definition.Name == name);
    public Parameter get_Parameter(BuiltInParameter parameterId) => _builtIns.GetValueOrDefault(parameterId);
    public ElementId GetTypeId() => _typeId;
    /// <summary>Assegna il tipo (un <see cref="ElementType"/> del documento).</summary>
    public ElementId ChangeTypeId(ElementId typeId) => _typeId = typeId ?? ElementId.InvalidElementId;

    /// <summary>Copia dell'entita' dello schema; mai null: non valida se non c'e' nulla.</summary>
    public Entity GetEntity(Schema schema) => _entities.TryGetValue(schema.GUID, out var entity) ? entity.Clone() : new Entity();

    /// <summary>Salva una copia dell'entita' (sostituisce quella dello stesso schema); serve una transazione.</summary>
    public void SetEntity(Entity entity)
    {
        if (entity is null || !entity.IsValid()) throw new Exceptions.ArgumentException("Entita' non valida.");
        Document?.RequireTransaction();
        _entities[entity.SchemaGUID] = entity.Clone();
    }

    public bool DeleteEntity(Schema schema)
    {
        Document?.RequireTransaction();
        return _entities.Remove(schema.GUID);
    }

    /// <summary>Nessun riquadro nello stand-in (null, come per un elemento senza geometria).</summary>
    public BoundingBoxXYZ get_BoundingBox(View view) => null;
    /// <summary>Nessuna geometria nello stand-in (null).</summary>
    public GeometryElement get_Geometry(Options options) => null;
    public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.Element == this ? reference.GeometryObject : null;

    /// <summary>Le istanze ospitate (<see cref="FamilyInstance.Host"/> == questo elemento) che passano il filtro.</summary>
    public IList<ElementId> GetDependentElements(ElementFilter filter) => (Document?.Elements ?? Enumerable.Empty<Element>())
        .Where(e => e is FamilyInstance fi && fi.Host == this && (filter is null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

    public bool CanBeHidden(View view) => Category is not null && this is not (ElementType or View or ProjectInfo or Phase);
    public bool IsHidden(View view) => view is not null && view.IsHiddenInView(Id);

    /// <summary>Hook: aggiunge (o sostituisce, per nome) un parametro visibile. StorageType dal valore
    /// (double, int/bool, string, ElementId) o, se null, dalla specifica (testo → String, altro → Double);
    /// con <paramref name="builtIn"/> lo stesso parametro risponde anche a <see cref="get_Parameter"/>.</summary>
    public Parameter AddParameter(string name, object value, ForgeTypeId spec = null, BuiltInParameter? builtIn = null, bool isReadOnly = false)
    {
        var parameter = Parameter.Create(this, name, value, spec, builtIn, isReadOnly);
        _parameters.RemoveAll(p => p.Definition.Name == name);
        _parameters.Add(parameter);
        if (builtIn is BuiltInParameter bip) _builtIns[bip] = parameter;
        return parameter;
    }

    private List<Parameter> VisibleParameters() => _parameters.Concat(
        (Document?.ParameterBindings.DefinitionsFor(Category) ?? Enumerable.Empty<Definition>())
            .Select(d => _bound.TryGetValue(d, out var p) ? p : _bound[d] = Parameter.ForBinding(this, d))).ToList();

    /// <summary>Stato per RollBack: entita', parametri condivisi creati, valori, nome e tipo.</summary>
    internal virtual Action CaptureState()
    {
        var entities = _entities.ToList();
        var bound = _bound.ToList();
        var values = _parameters.Concat(_builtIns.Values).Concat(_bound.Values).Distinct().Select(p => (p, p.Value)).ToList();
        var (name, typeId) = (Name, _typeId);
        return () =>
        {
            Restore(_entities, entities);
            Restore(_bound, bound);
            values.ForEach(x => x.p.Value = x.Value);
            (Name, _typeId) = (name, typeId);
        };
    }

    internal static void Restore<TKey, TValue>(Dictionary<TKey, TValue> target, List<KeyValuePair<TKey, TValue>> saved)
    {
        target.Clear();
        foreach (var pair in saved) target[pair.Key] = pair.Value;
    }
}

/// <summary>Tipo di elemento ("Famiglia: Tipo").</summary>
public class ElementType : Element
{
    public string FamilyName { get; set; } = "";
}

/// <summary>Informazioni di progetto: creata con il documento.</summary>
public class ProjectInfo : Element { }

/// <summary>Fase (in <see cref="Document.Phases"/> nell'ordine di aggiunta).</summary>
public class Phase : Element { }

/// <summary>Oggetto ospitante (parametro di <see cref="HostObjectUtils.GetSideFaces"/>).</summary>
public class HostObject : Element { }

/// <summary>Muro (categoria predefinita Muri).</summary>
public class Wall : HostObject
{
    /// <summary>Spessore in piedi (hook: impostabile).</summary>
    public double Width { get; set; }
}

/// <summary>Istanza di famiglia (porte, finestre...).</summary>
public class FamilyInstance : Element
{
    /// <summary>Ospite dell'istanza (usato da <see cref="Element.GetDependentElements"/>).</summary>
    public Element Host { get; set; }
}

/// <summary>Locale (categoria predefinita Locali).</summary>
public class SpatialElement : Element
{
    /// <summary>Area in piedi quadrati.</summary>
    public double Area { get; set; }
    public string Number { get; set; } = "";
    /// <summary>Hook: risultato di <see cref="SpatialElementGeometryCalculator"/> (null = calcolo fallito).</summary>
    public SpatialElementGeometryResults GeometryResults { get; set; }
}

public class ImportInstance : Element { }

public class RevitLinkInstance : Element { }

public enum TemporaryViewMode { RevealHiddenElements = 1, TemporaryHideIsolate = 2 }

/// <summary>Vista: sostituzioni grafiche, elementi nascosti (annullati da RollBack) e isolamento temporaneo.</summary>
public class View : Element
{
    private readonly HashSet<ElementId> _hidden = new();
    private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();
    private HashSet<ElementId> _isolated;

    public bool IsTemplate { get; set; }
    public bool AreGraphicsOverridesAllowed() => this is not ViewSchedule;

    /// <summary>Memorizza le sostituzioni (<c>new OverrideGraphicSettings()</c> le azzera); ArgumentException
    /// se la vista non le ammette o l'elemento manca o non e' sostituibile. Serve una transazione.</summary>
    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
    {
        if (!AreGraphicsOverridesAllowed() || Document?.GetElement(elementId) is not Element e || !e.CanBeHidden(this))
            throw new Exceptions.ArgumentException($"L'elemento {elementId} non ammette sostituzioni grafiche in questa vista.");
        Document.RequireTransaction();
        if (overrideGraphicSettings.IsEmpty) _overrides.Remove(elementId);
        else _overrides[elementId] = overrideGraphicSettings.Clone();
    }

    /// <summary>Le sostituzioni dell'elemento (vuote se nessuna).</summary>
    public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
        => _overrides.TryGetValue(elementId, out var settings) ? settings.Clone() : new OverrideGraphicSettings();

    public void HideElements(ICollection<ElementId> elementIdSet) { CheckHideable(elementIdSet); _hidden.UnionWith(elementIdSet); }
    public void UnhideElements(ICollection<ElementId> elementIdSet) { CheckHideable(elementIdSet); _hidden.ExceptWith(elementIdSet); }
    public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => _isolated = new HashSet<ElementId>(elementIds);

    public void DisableTemporaryViewMode(TemporaryViewMode mode)
    {
        if (mode == TemporaryViewMode.TemporaryHideIsolate) _isolated = null;
    }

    /// <summary>Hook: gli elementi isolati temporaneamente (vuoto se nessun isolamento).</summary>
    public IReadOnlyCollection<ElementId> TemporaryIsolatedElementIds => _isolated?.ToList() ?? new List<ElementId>();

    internal bool IsHiddenInView(ElementId id) => _hidden.Contains(id);

    private void CheckHideable(ICollection<ElementId> ids)
    {
        if (ids is null || ids.Count == 0 || ids.Any(id => Document?.GetElement(id) is not Element e || !e.CanBeHidden(this)))
            throw new Exceptions.ArgumentException("Uno o piu' elementi non esistono o non possono essere nascosti.");
        Document.RequireTransaction();
    }

    internal override Action CaptureState()
    {
        var (restoreBase, hidden, overrides) = (base.CaptureState(), _hidden.ToList(), _overrides.ToList());
        return () =>
        {
            restoreBase();
            _hidden.Clear();
            _hidden.UnionWith(hidden);
            Restore(_overrides, overrides);
        };
    }
}

public class ViewSheet : View { }

/// <summary>Abaco: non ammette sostituzioni grafiche.</summary>
public class ViewSchedule : View { }

public class Color
{
    public Color(byte red, byte green, byte blue) { (Red, Green, Blue) = (red, green, blue); }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
}

/// <summary>Sostituzioni grafiche (i Set* restituiscono l'istanza; le proprieta' servono a rileggerle nei test).</summary>
public class OverrideGraphicSettings
{
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color SurfaceForegroundPatternColor { get; private set; }
    public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
    public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color CutForegroundPatternColor { get; private set; }
    public bool IsCutForegroundPatternVisible { get; private set; } = true;
    public int Transparency { get; private set; }

    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }

    public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
    {
        if (transparency is < 0 or > 100) throw new Exceptions.ArgumentException("La trasparenza deve essere tra 0 e 100.");
        Transparency = transparency;
        return this;
    }

    internal bool IsEmpty => SurfaceForegroundPatternId == ElementId.InvalidElementId && CutForegroundPatternId == ElementId.InvalidElementId
        && SurfaceForegroundPatternColor is null && CutForegroundPatternColor is null
        && IsSurfaceForegroundPatternVisible && IsCutForegroundPatternVisible && Transparency == 0;

    internal OverrideGraphicSettings Clone() => (OverrideGraphicSettings)MemberwiseClone();
}

/// <summary>Retino di riempimento (hook: costruibile con nome e pieno/no).</summary>
public class FillPattern
{
    public FillPattern(string name, bool isSolidFill) { (Name, IsSolidFill) = (name, isSolidFill); }
    public string Name { get; }
    public bool IsSolidFill { get; }
}

public class FillPatternElement : Element
{
    private FillPattern _pattern;
    public FillPattern GetFillPattern() => _pattern;

    /// <summary>Crea l'elemento nel documento (nello stand-in anche senza transazione).</summary>
    public static FillPatternElement Create(Document document, FillPattern fillPattern)
        => document.Add(new FillPatternElement { _pattern = fillPattern, Name = fillPattern.Name });
}
