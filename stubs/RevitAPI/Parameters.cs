// Stand-in di Revit (stubs/): parametri, specifiche/unita' e parametri condivisi. Modello in memoria, non l'API reale.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>Parametri predefiniti (valori fittizi: conta che <c>Parameter.Id.Value == (long)bip</c>).</summary>
public enum BuiltInParameter : long
{
    INVALID = -1,
    GENERIC_HEIGHT = -1001203, GENERIC_WIDTH = -1001204, FAMILY_HEIGHT_PARAM = -1001300, FAMILY_WIDTH_PARAM = -1001301,
    WALL_USER_HEIGHT_PARAM = -1001375, SYMBOL_NAME_PARAM = -1002002, CURVE_ELEM_LENGTH = -1004005, ROOM_PHASE = -1006402, ROOM_NAME = -1006901,
    HOST_AREA_COMPUTED = -1012805, HOST_VOLUME_COMPUTED = -1012806,
}

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

/// <summary>Identificatore Forge (specifiche e unita'), uguale per valore di <see cref="TypeId"/>.</summary>
public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this("") { }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;
    public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;
    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
}

/// <summary>Specifiche (tipi di dato) di parametri e campi.</summary>
public static class SpecTypeId
{
    public static ForgeTypeId Currency { get; } = new("autodesk.spec.aec:currency-2.0.0");
    public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
    public static ForgeTypeId Mass { get; } = new("autodesk.spec.aec.structural:mass-2.0.0");
    public static ForgeTypeId MassPerUnitLength { get; } = new("autodesk.spec.aec.structural:massPerUnitLength-2.0.0");
    public static ForgeTypeId MassPerUnitArea { get; } = new("autodesk.spec.aec.structural:massPerUnitArea-2.0.0");
    public static ForgeTypeId MassDensity { get; } = new("autodesk.spec.aec:massDensity-2.0.0");

    public static class String
    {
        public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
    }
}

public static class UnitTypeId
{
    public static ForgeTypeId Currency { get; } = new("autodesk.unit.unit:currency-1.0.0");
    public static ForgeTypeId General { get; } = new("autodesk.unit.unit:general-1.0.0");
    public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
    public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");
    public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
    public static ForgeTypeId Kilograms { get; } = new("autodesk.unit.unit:kilograms-1.0.1");
    public static ForgeTypeId KilogramsPerMeter { get; } = new("autodesk.unit.unit:kilogramsPerMeter-1.0.1");
    public static ForgeTypeId KilogramsPerSquareMeter { get; } = new("autodesk.unit.unit:kilogramsPerSquareMeter-1.0.1");
    public static ForgeTypeId KilogramsPerCubicMeter { get; } = new("autodesk.unit.unit:kilogramsPerCubicMeter-1.0.1");
}

/// <summary>Conversioni dalle unita' interne (ft, ft², ft³, kg, kg/ft, kg/ft², kg/ft³).</summary>
public static class UnitUtils
{
    private const double Ft = 0.3048, Ft2 = Ft * Ft, Ft3 = Ft2 * Ft;

    private static readonly Dictionary<ForgeTypeId, double> _perInternal = new()
    {
        [UnitTypeId.Currency] = 1, [UnitTypeId.General] = 1, [UnitTypeId.Kilograms] = 1,
        [UnitTypeId.Meters] = Ft, [UnitTypeId.SquareMeters] = Ft2, [UnitTypeId.CubicMeters] = Ft3,
        [UnitTypeId.KilogramsPerMeter] = 1 / Ft, [UnitTypeId.KilogramsPerSquareMeter] = 1 / Ft2, [UnitTypeId.KilogramsPerCubicMeter] = 1 / Ft3,
    };

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);

    /// <summary>
    /// Only the nine units in the table are converted. A null unit or any other unit throws
    /// ArgumentException, whereas Revit converts every valid unit, for example feet or inches.
    /// </summary>
    private static double Factor(ForgeTypeId unit) => unit is not null && _perInternal.TryGetValue(unit, out var factor)
        ? factor : throw new Exceptions.ArgumentException($"Unita' non gestita dallo stand-in: {unit}");
}

/// <summary>Definizione di un parametro: nome e specifica.</summary>
public class Definition
{
    private static long _nextId = 900_000;
    private readonly ForgeTypeId _spec;

    internal Definition(string name, ForgeTypeId spec, ElementId id = null)
    {
        (Name, _spec) = (name, spec ?? new ForgeTypeId());
        Id = id ?? new ElementId(Interlocked.Increment(ref _nextId));
    }

    public string Name { get; }
    public ForgeTypeId GetDataType() => _spec;
    internal ElementId Id { get; }
}

/// <summary>Definizione condivisa (dal file dei parametri condivisi).</summary>
public class ExternalDefinition : Definition
{
    internal ExternalDefinition(ExternalDefinitionCreationOptions options) : base(options.Name, options.Spec)
    {
        GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
        Description = options.Description ?? "";
    }

    public Guid GUID { get; }
    public string Description { get; }
}

/// <summary>Parametro di un elemento, in unita' interne. Set* richiedono una transazione, lanciano
/// ApplicationException se di sola lettura e restituiscono false se lo StorageType non corrisponde.</summary>
public class Parameter
{
    private Parameter(Element element, Definition definition, StorageType storageType, object value, bool isReadOnly)
        => (Element, Definition, StorageType, Value, IsReadOnly) = (element, definition, storageType, value, isReadOnly);

    public Element Element { get; }
    public Definition Definition { get; }
    public ElementId Id => Definition.Id;
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }
    /// <summary>Falso se non c'e' valore (una stringa vuota conta come nessun valore).</summary>
    public bool HasValue => Value is not null && !(Value is string s && s.Length == 0);
    internal object Value { get; set; }

    public double AsDouble() => Value is double d ? d : 0.0;
    public int AsInteger() => Value is int i ? i : 0;
    public string AsString() => StorageType == StorageType.String ? Value as string : null;
    public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

    /// <summary>Testo visualizzato: lunghezze, aree e volumi in m, m², m³.</summary>
    public string AsValueString()
    {
        // Revit formats the text with the document's unit and rounding settings. This stub always
        // writes metres, square metres or cubic metres with at most three decimals in invariant
        // culture: 10 ft of length gives "3.048 m". Other doubles are written unconverted.
        var spec = Definition.GetDataType();
        return Value switch
        {
            null => null,
            double d when spec == SpecTypeId.Length => Format(UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Meters)) + " m",
            double d when spec == SpecTypeId.Area => Format(UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.SquareMeters)) + " m²",
            double d when spec == SpecTypeId.Volume => Format(UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.CubicMeters)) + " m³",
            double d => Format(d),
            ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.ToString(),
            _ => Convert.ToString(Value, CultureInfo.InvariantCulture),
        };
    }

    public bool Set(string value) => Write(StorageType.String, value);
    public bool Set(double value) => Write(StorageType.Double, value);
    public bool Set(int value) => Write(StorageType.Integer, value);
    public bool Set(ElementId value) => Write(StorageType.ElementId, value);

    private bool Write(StorageType storageType, object value)
    {
        if (IsReadOnly) throw new Exceptions.ApplicationException($"Il parametro '{Definition.Name}' e' di sola lettura.");
        Element?.Document?.RequireTransaction();
        if (storageType != StorageType) return false;
        Value = value;
        return true;
    }

    private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    internal static Parameter Create(Element element, string name, object value, ForgeTypeId spec, BuiltInParameter? builtIn, bool isReadOnly)
    {
        var storage = value switch
        {
            double or float or decimal => StorageType.Double,
            int or long or short or bool => StorageType.Integer,
            string => StorageType.String,
            ElementId => StorageType.ElementId,
            _ => StorageFor(spec),
        };
        value = value is null ? null : storage switch
        {
            StorageType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            StorageType.Integer => Convert.ToInt32(value, CultureInfo.InvariantCulture),
            _ => value,
        };
        spec ??= storage switch { StorageType.Double => SpecTypeId.Number, StorageType.String => SpecTypeId.String.Text, _ => new ForgeTypeId() };
        var id = builtIn is BuiltInParameter bip ? new ElementId((long)bip) : null;
        return new Parameter(element, new Definition(name, spec, id), storage, value, isReadOnly);
    }

    /// <summary>Parametro d'istanza di una definizione legata alla categoria: testo → String, altro → Double.</summary>
    internal static Parameter ForBinding(Element element, Definition definition)
        => new(element, definition, StorageFor(definition.GetDataType()), null, false);

    /// <summary>
    /// Every spec except text, including an empty or null spec, maps to Double storage here. In
    /// Revit, yes/no and integer specs store Integer.
    /// </summary>
    private static StorageType StorageFor(ForgeTypeId spec)
        => spec is null || spec.Empty() || spec == SpecTypeId.String.Text ? StorageType.String : StorageType.Double;
}

/// <summary>Parametri visibili di un elemento (non generico).</summary>
public class ParameterSet : IEnumerable
{
    private readonly List<Parameter> _items;
    internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

// ---- Parametri condivisi: file → gruppi → definizioni; legami nel documento ----

public class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { (Name, Spec) = (name, dataType); }
    public string Name { get; set; }
    /// <summary>GUID fisso della definizione (Guid.Empty = nuovo).</summary>
    public Guid GUID { get; set; }
    public string Description { get; set; } = "";
    internal ForgeTypeId Spec { get; }
}

/// <summary>File dei parametri condivisi (gruppi e definizioni solo in memoria).</summary>
public class DefinitionFile
{
    internal DefinitionFile(string filename) { (Filename, Groups) = (filename, new DefinitionGroups()); }
    public string Filename { get; }
    public DefinitionGroups Groups { get; }
}

public class DefinitionGroups : IEnumerable<DefinitionGroup>
{
    private readonly List<DefinitionGroup> _groups = new();
    internal DefinitionGroups() { }

    /// <summary>Il gruppo con quel nome, o null.</summary>
    public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);

    /// <summary>Crea il gruppo; ArgumentException se esiste gia'.</summary>
    public DefinitionGroup Create(string name)
    {
        if (get_Item(name) is not null) throw new Exceptions.ArgumentException($"Il gruppo '{name}' esiste gia'.");
        var group = new DefinitionGroup(name, _groups);
        _groups.Add(group);
        return group;
    }

    public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class DefinitionGroup
{
    internal DefinitionGroup(string name, List<DefinitionGroup> fileGroups) { (Name, Definitions) = (name, new Definitions(fileGroups)); }
    public string Name { get; }
    public Definitions Definitions { get; }
}

public class Definitions : IEnumerable<Definition>
{
    private readonly List<Definition> _items = new();
    private readonly List<DefinitionGroup> _fileGroups;
    internal Definitions(List<DefinitionGroup> fileGroups) { _fileGroups = fileGroups; }

    /// <summary>La definizione con quel nome, o null.</summary>
    public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);

    /// <summary>Crea la definizione; ArgumentException se il nome c'e' nel gruppo o il GUID nel file.</summary>
    public Definition Create(ExternalDefinitionCreationOptions options)
    {
        var guids = _fileGroups.SelectMany(g => g.Definitions._items).OfType<ExternalDefinition>().Select(d => d.GUID);
        if (get_Item(options.Name) is not null || (options.GUID != Guid.Empty && guids.Contains(options.GUID)))
            throw new Exceptions.ArgumentException($"Definizione '{options.Name}' o GUID {options.GUID} gia' nel file.");
        var definition = new ExternalDefinition(options);
        _items.Add(definition);
        return definition;
    }

    public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Insieme di categorie (non generico; confronto per Id).</summary>
public class CategorySet : IEnumerable
{
    private readonly List<Category> _items = new();
    public bool IsEmpty => _items.Count == 0;
    public bool Contains(Category category) => category is not null && _items.Any(c => c.Id == category.Id);

    /// <summary>Aggiunge la categoria; false se c'era gia'.</summary>
    public bool Insert(Category category)
    {
        if (category is null || Contains(category)) return false;
        _items.Add(category);
        return true;
    }

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
    internal CategorySet Copy() { var copy = new CategorySet(); copy._items.AddRange(_items); return copy; }
}

public abstract class Binding
{
    private protected Binding() { }
}

/// <summary>Legame come parametro d'istanza.</summary>
public class InstanceBinding : Binding
{
    public InstanceBinding() : this(new CategorySet()) { }
    public InstanceBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
    public CategorySet Categories { get; set; }
}

/// <summary>Parametri legati nel documento: ogni elemento di una categoria legata espone il parametro
/// d'istanza. Insert/ReInsert richiedono una transazione e salvano una copia del legame (cambiare
/// le categorie di un legame letto con get_Item vale solo dopo ReInsert); le definizioni condivise si
/// riconoscono per GUID.</summary>
public class BindingMap
{
    private readonly Document _document;
    private List<(Definition Definition, InstanceBinding Binding)> _items = new();

    internal BindingMap(Document document) { _document = document; }

    public bool Contains(Definition key) => IndexOf(key) >= 0;

    /// <summary>Copia del legame della definizione, o null.</summary>
    public Binding get_Item(Definition key) => IndexOf(key) is var i and >= 0 ? new InstanceBinding(_items[i].Binding.Categories.Copy()) : null;

    /// <summary>Crea il legame; false se esiste gia'.</summary>
    public bool Insert(Definition key, Binding item)
    {
        _document.RequireTransaction();
        if (Contains(key)) return false;
        _items.Add((key, CopyOf(item)));
        return true;
    }

    /// <summary>Sostituisce il legame (o lo crea).</summary>
    public bool ReInsert(Definition key, Binding item)
    {
        _document.RequireTransaction();
        var i = IndexOf(key);
        if (i >= 0) _items[i] = (_items[i].Definition, CopyOf(item));
        else _items.Add((key, CopyOf(item)));
        return true;
    }

    internal IEnumerable<Definition> DefinitionsFor(Category category)
        => _items.Where(x => x.Binding.Categories.Contains(category)).Select(x => x.Definition).ToList();

    internal Action Capture()
    {
        var items = _items.ToList();
        return () => _items = items;
    }

    /// <summary>
    /// Revit's binding map also takes TypeBinding. This stub throws ArgumentException for any
    /// binding that is not an InstanceBinding, so type parameters cannot be bound.
    /// </summary>
    private static InstanceBinding CopyOf(Binding item) => item is InstanceBinding binding
        ? new InstanceBinding(binding.Categories.Copy()) : throw new Exceptions.ArgumentException("Lo stand-in gestisce solo InstanceBinding.");

    private int IndexOf(Definition key) => _items.FindIndex(x => x.Definition == key
        || (x.Definition is ExternalDefinition a && key is ExternalDefinition b && a.GUID == b.GUID));
}
