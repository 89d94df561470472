// Stand-in di Revit (stubs/): extensible storage. Registro degli schemi per processo, entita' come dizionari.
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>Livello di accesso (non verificato dallo stand-in).</summary>
public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

/// <summary>Schema. Il registro e' PER PROCESSO come in Revit, non per documento.</summary>
public class Schema
{
    private static readonly Dictionary<Guid, Schema> _registry = new();
    private readonly List<Field> _fields;

    internal Schema(Guid guid, string name, IEnumerable<FieldBuilder> fields)
    {
        (GUID, SchemaName) = (guid, name);
        _fields = fields.Select(f => new Field(this, f)).ToList();
    }

    public Guid GUID { get; }
    public string SchemaName { get; }

    /// <summary>Lo schema registrato con quel GUID, o null.</summary>
    public static Schema Lookup(Guid guid)
    {
        lock (_registry) return _registry.GetValueOrDefault(guid);
    }

    /// <summary>Il campo con quel nome, o null.</summary>
    public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);

    /// <summary>Registra lo schema; con un GUID gia' registrato restituisce quello se ha gli stessi campi,
    /// altrimenti ArgumentException.</summary>
    internal static Schema Register(Schema schema)
    {
        lock (_registry)
        {
            if (!_registry.TryGetValue(schema.GUID, out var existing)) return _registry[schema.GUID] = schema;
            var same = existing._fields.Select(f => (f.FieldName, f.FieldType)).SequenceEqual(schema._fields.Select(f => (f.FieldName, f.FieldType)));
            return same ? existing : throw new Exceptions.ArgumentException($"Esiste gia' uno schema diverso con GUID {schema.GUID}.");
        }
    }
}

/// <summary>Costruttore di schemi: nomi di schema e campi devono essere identificatori, i campi
/// double/float una specifica (SetSpec), come in Revit.</summary>
public class SchemaBuilder
{
    private static readonly Regex _identifier = new("^[A-Za-z][A-Za-z0-9_]*$");
    private static readonly Type[] _allowed = { typeof(bool), typeof(short), typeof(int), typeof(float), typeof(double), typeof(string), typeof(Guid), typeof(ElementId) };
    private readonly Guid _guid;
    private readonly List<FieldBuilder> _fields = new();
    private string _name;

    public SchemaBuilder(Guid guid) { _guid = guid; }

    public SchemaBuilder SetSchemaName(string schemaName) { _name = CheckName(schemaName); return this; }
    public SchemaBuilder SetReadAccessLevel(AccessLevel access) => this;
    public SchemaBuilder SetWriteAccessLevel(AccessLevel access) => this;
    public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => AddField(fieldName, fieldType, false);
    public FieldBuilder AddArrayField(string fieldName, Type fieldType) => AddField(fieldName, fieldType, true);

    /// <summary>Crea lo schema e lo registra per <see cref="Schema.Lookup"/>.</summary>
    public Schema Finish()
    {
        if (_name is null) throw new Exceptions.ApplicationException("Nome dello schema non impostato.");
        if (_fields.FirstOrDefault(f => f.IsFloatingPoint && f.Spec is null) is FieldBuilder missing)
            throw new Exceptions.ApplicationException($"Il campo '{missing.Name}' in virgola mobile richiede SetSpec.");
        return Schema.Register(new Schema(_guid, _name, _fields));
    }

    private FieldBuilder AddField(string name, Type type, bool isArray)
    {
        if (!_allowed.Contains(type) || _fields.Any(f => f.Name == name) || CheckName(name) is null)
            throw new Exceptions.ArgumentException($"Campo '{name}' di tipo {type} non ammesso o duplicato.");
        var field = new FieldBuilder(name, type, isArray);
        _fields.Add(field);
        return field;
    }

    private static string CheckName(string name)
        => name is not null && _identifier.IsMatch(name) ? name : throw new Exceptions.ArgumentException($"Nome non valido: '{name}'.");
}

public class FieldBuilder
{
    internal FieldBuilder(string name, Type valueType, bool isArray) { (Name, ValueType, IsArray) = (name, valueType, isArray); }
    internal string Name { get; }
    internal Type ValueType { get; }
    internal bool IsArray { get; }
    internal ForgeTypeId Spec { get; private set; }
    internal bool IsFloatingPoint => ValueType == typeof(double) || ValueType == typeof(float);

    /// <summary>Specifica dei valori; ArgumentException se il campo non e' in virgola mobile.</summary>
    public FieldBuilder SetSpec(ForgeTypeId specTypeId)
    {
        Spec = IsFloatingPoint ? specTypeId : throw new Exceptions.ArgumentException($"Il campo '{Name}' non e' in virgola mobile.");
        return this;
    }
}

/// <summary>Campo di uno schema.</summary>
public class Field
{
    internal Field(Schema schema, FieldBuilder b) { (Schema, FieldName, ValueType, IsArray) = (schema, b.Name, b.ValueType, b.IsArray); }
    public Schema Schema { get; }
    public string FieldName { get; }
    /// <summary>Tipo del valore (degli elementi, per gli array).</summary>
    public Type ValueType { get; }
    internal bool IsArray { get; }
    /// <summary>Il tipo che Get/Set vogliono esattamente: X, o IList&lt;X&gt; per gli array.</summary>
    internal Type FieldType => IsArray ? typeof(IList<>).MakeGenericType(ValueType) : ValueType;
    internal bool IsFloatingPoint => ValueType == typeof(double) || ValueType == typeof(float);
}

/// <summary>Dati di uno schema. Come in Revit, il T di Get/Set deve essere ESATTAMENTE il tipo del campo:
/// IList&lt;X&gt; per gli array, quindi <c>Set(field, lista.ToList())</c> con T inferito List&lt;X&gt;
/// lancia ArgumentException (scrivere <c>Set&lt;IList&lt;X&gt;&gt;</c>); i campi double vogliono gli
/// overload con l'unita' e gli altri no. Le unita' non convertono (Currency e General, le sole usate,
/// hanno fattore 1). Gli array sono copiati in scrittura e in lettura; i campi mai scritti valgono
/// lista vuota, "", 0, false o InvalidElementId.</summary>
public class Entity
{
    private readonly Dictionary<string, object> _values = new();

    /// <summary>Entita' non valida.</summary>
    public Entity() { }
    public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }

    public Schema Schema { get; }
    public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
    public bool IsValid() => Schema is not null;

    public T Get<T>(Field field) => Read<T>(field, null);
    public T Get<T>(Field field, ForgeTypeId unitTypeId) => Read<T>(field, unitTypeId ?? throw new ArgumentNullException(nameof(unitTypeId)));
    public void Set<T>(Field field, T value) => Write(field, value, null);
    public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => Write(field, value, unitTypeId ?? throw new ArgumentNullException(nameof(unitTypeId)));

    internal Entity Clone()
    {
        var copy = new Entity(Schema);
        foreach (var pair in _values) copy._values[pair.Key] = Copy(pair.Value, Schema.GetField(pair.Key));
        return copy;
    }

    private T Read<T>(Field field, ForgeTypeId unit)
    {
        Check(field, typeof(T), unit);
        if (_values.TryGetValue(field.FieldName, out var value)) return (T)Copy(value, field);
        if (field.IsArray) return (T)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
        return field.ValueType == typeof(string) ? (T)(object)"" : field.ValueType == typeof(ElementId) ? (T)(object)ElementId.InvalidElementId : default;
    }

    private void Write<T>(Field field, T value, ForgeTypeId unit)
    {
        Check(field, typeof(T), unit);
        _values[field.FieldName] = Copy(value ?? throw new ArgumentNullException(nameof(value)), field);
    }

    private void Check(Field field, Type requested, ForgeTypeId unit)
    {
        if (field is null) throw new ArgumentNullException(nameof(field));
        if (!IsValid() || field.Schema != Schema) throw new Exceptions.ApplicationException("Entita' non valida o campo di un altro schema.");
        if (requested != field.FieldType)
            throw new Exceptions.ArgumentException($"Il tipo richiesto {requested} non corrisponde al campo '{field.FieldName}' ({field.FieldType}).");
        if (field.IsFloatingPoint != (unit is not null))
            throw new Exceptions.ArgumentException($"Campo '{field.FieldName}': l'unita' serve solo (e sempre) per i campi in virgola mobile.");
    }

    private static object Copy(object value, Field field)
        => field.IsArray ? Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType), value) : value;
}
