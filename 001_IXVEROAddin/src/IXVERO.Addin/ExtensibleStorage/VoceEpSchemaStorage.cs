/*
 * Stores a project's list of price items (voci) on a Revit element through Extensible Storage and
 * reads it back into records the add-in works with. Each item field is kept as a parallel array,
 * so position i in every array belongs to the same item. Write always saves with the newest (v10)
 * schema. Reading tries each known schema version from newest to oldest and takes the first valid
 * entity it finds. ReadFromSchema uses a numeric level to read only the fields that version
 * defines, and fills the rest with defaults. Lists with no array form of their own are packed into
 * one '|'-separated string per item.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>
/// Each schema version has its own GUID. Readers probe them from newest to oldest, so the GUID list
/// must keep growing rather than being edited.
/// </summary>
public static class VoceEpSchemaStorage
{
    /// <summary>
    /// Legacy GUIDs are only looked up, never built. GetOrCreateSchema creates only the v10
    /// definition.
    /// </summary>
    private static readonly Guid SchemaGuidOld = new("2dc84306-b24d-4107-b0df-c45717292a22");
    private static readonly Guid SchemaGuidV2 = new("a603691b-2bdb-4b34-a7b6-553d4e7a25d3");
    private static readonly Guid SchemaGuidV3 = new("e5d4e4ed-4725-4551-b990-788228c0f01d");
    private static readonly Guid SchemaGuidV4 = new("a05c61fd-48c6-4321-a5cc-b0e4c8125af4");
    private static readonly Guid SchemaGuidV5 = new("86445464-e492-46f0-ba26-b779a12994ca"); // + IncidenzeManodopera/Materiali/Attrezzature/Sicurezza (double)
    private static readonly Guid SchemaGuidV6 = new("f3e2c9a1-6b4d-4f8e-9c2a-7d5e1b3f8a6c"); // + Eseguiti (bool, legacy)
    private static readonly Guid SchemaGuidV7 = new("c4a8d1e6-2f9b-4a3c-8e5d-1b6f9c2a4d7e"); // S.A.L.: Eseguiti bool → SalPercentuali stringa
    private static readonly Guid SchemaGuidV8 = new("9d3b6e2a-7c41-4f58-a0e9-3b5c8d1f6a27"); // + Varianti (int)
    private static readonly Guid SchemaGuidV9 = new("6a4e1c8b-3d72-4b95-9e0f-2c7d5a8b1e64"); // + SalDate (data attuazione)
    private static readonly Guid SchemaGuidV10 = new("d5b7e2a3-8c14-4e69-b3f0-4a9c6d1e7b82"); // + Fasi (id fase di costruzione)

    /// <summary>
    /// Only the v10 schema is named here, because it is the only one this code can create.
    /// </summary>
    private const string SchemaNameV10 = "IXVERO_ElencoPrezziVoci_v10";
    /// <summary>
    /// Measurement parameters are joined with this character on write and split on it on read with
    /// empty entries dropped. A parameter that itself contained '|' would come back as two
    /// parameters.
    /// </summary>
    private const char MisurazioneParamSep = '|';

    // SAL: percentuali del ciclo di attuazione per voce, cumulative e separate da '|' (lo schema non
    // ammette double[] per array): es. "0" aperta · "10|100" parziale · "100" completata.
    private const char SalPercentualiSep = '|';

    /// <summary>
    /// Looks up the registered v10 schema before building one, so repeated calls reuse the same
    /// definition. Finish registers it and makes it available to Schema.Lookup for later calls.
    /// </summary>
    public static Schema GetOrCreateSchema()
    {
        var schema = Schema.Lookup(SchemaGuidV10);
        if (schema is not null) return schema;

        var builder = new SchemaBuilder(SchemaGuidV10);
        builder.SetSchemaName(SchemaNameV10);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        // All fields are arrays rather than per-item entities. Readers index them by position,
        // which is why every array written must match the item list in length and order.
        builder.AddArrayField("Codici", typeof(string));
        builder.AddArrayField("Descrizioni", typeof(string));
        builder.AddArrayField("UM", typeof(string));
        // Double fields carry a spec, so Set and Get must pass a matching unit: Currency here,
        // General for the Number-spec incidence fields.
        builder.AddArrayField("Prezzi", typeof(double)).SetSpec(SpecTypeId.Currency);
        builder.AddArrayField("Prezzari", typeof(string));
        builder.AddArrayField("Supercategorie", typeof(string));
        builder.AddArrayField("Categorie", typeof(string));
        builder.AddArrayField("Sottocategorie", typeof(string));
        builder.AddArrayField("ParametriMisurazione", typeof(string));
        builder.AddArrayField("CategorieFisse", typeof(string));
        // Incidenze manodopera / materiali / attrezzature / sicurezza, in % (0-100) per posizione.
        foreach (var f in new[] { "IncidenzeManodopera", "IncidenzeMateriali", "IncidenzeAttrezzature", "IncidenzeSicurezza" })
            builder.AddArrayField(f, typeof(double)).SetSpec(SpecTypeId.Number);
        // SAL: percentuali cumulative del ciclo di attuazione, concatenate con '|' (es. "0" · "10|100" · "100").
        builder.AddArrayField("SalPercentuali", typeof(string));
        // Variant number per item. Records read from schemas older than v8 default to 0.
        builder.AddArrayField("Varianti", typeof(int));
        // Each entry holds one item's implementation dates as a single string, produced by
        // SalDates.Format and read back by SalDates.Parse.
        builder.AddArrayField("SalDate", typeof(string));
        builder.AddArrayField("Fasi", typeof(string));
        // Opzioni "a spallette" per voce (modalità, telaio, davanzale, lato, regola quantità, detrai aperture) in una stringa.
        builder.AddArrayField("OpzioniSpallette", typeof(string));

        // Finish returns the registered schema. It is the same object a later Lookup on
        // SchemaGuidV10 returns.
        return builder.Finish();
    }

    /// <summary>Scrive tutte le voci su element (serve una Transaction attiva).</summary>
    public static void Write(Element element, IReadOnlyList<IXVERO.Core.Prezzario.VoceEP> voci)
    {
        // Builds a fresh entity on every call, so the whole list is rewritten rather than merged.
        // SetEntity replaces only the v10 entity. Because readers try v10 first, the new data
        // takes precedence over any older-version entity on the element.
        var schema = GetOrCreateSchema();
        var entity = new Entity(schema);
        // Every array is projected from the same voci list in the same order, which keeps the
        // parallel arrays aligned and equal in length.
        entity.Set<IList<string>>(schema.GetField("Codici"),          voci.Select(v => v.Codice).ToList());
        entity.Set<IList<string>>(schema.GetField("Descrizioni"),     voci.Select(v => v.DesEstesa).ToList());
        entity.Set<IList<string>>(schema.GetField("UM"),              voci.Select(v => v.Um).ToList());
        // Prices are written with the Currency unit, matching the field's spec and the unit
        // ReadFromSchema passes to Get.
        entity.Set<IList<double>>(schema.GetField("Prezzi"),          voci.Select(v => v.Prezzo).ToList(), UnitTypeId.Currency);
        // Null text fields become empty strings, so every position holds a value. A reader cannot
        // tell null from empty.
        entity.Set<IList<string>>(schema.GetField("Prezzari"),        voci.Select(v => v.Prezzario ?? string.Empty).ToList());
        entity.Set<IList<string>>(schema.GetField("Supercategorie"),  voci.Select(v => v.Supercategoria ?? string.Empty).ToList());
        entity.Set<IList<string>>(schema.GetField("Categorie"),       voci.Select(v => v.Categoria ?? string.Empty).ToList());
        entity.Set<IList<string>>(schema.GetField("Sottocategorie"),  voci.Select(v => v.Sottocategoria ?? string.Empty).ToList());
        // A null parameter list is stored as "", which reads back as an empty list. For example,
        // ["Area", "Volume"] is stored as "Area|Volume".
        entity.Set<IList<string>>(schema.GetField("ParametriMisurazione"), voci.Select(v => string.Join(MisurazioneParamSep.ToString(),
            v.MisurazioneParams ?? new List<string>())).ToList());
        entity.Set<IList<string>>(schema.GetField("CategorieFisse"),  voci.Select(v => v.CategoriaFissa ?? string.Empty).ToList());
        // Incidences are percentages from 0 to 100, stored with the General unit that matches the
        // Number spec.
        entity.Set<IList<double>>(schema.GetField("IncidenzeManodopera"),   voci.Select(v => v.IncidenzaManodopera).ToList(), UnitTypeId.General);
        entity.Set<IList<double>>(schema.GetField("IncidenzeMateriali"),    voci.Select(v => v.IncidenzaMateriali).ToList(), UnitTypeId.General);
        entity.Set<IList<double>>(schema.GetField("IncidenzeAttrezzature"), voci.Select(v => v.IncidenzaAttrezzature).ToList(), UnitTypeId.General);
        entity.Set<IList<double>>(schema.GetField("IncidenzeSicurezza"),    voci.Select(v => v.IncidenzaSicurezza).ToList(), UnitTypeId.General);
        // Each percentage is formatted with the invariant culture, so 12.5 is stored as "12.5"
        // even on an Italian locale. ParseSalPercentuali reads it back the same way. For example,
        // [10, 100] becomes "10|100", and a null or empty list becomes "".
        entity.Set<IList<string>>(schema.GetField("SalPercentuali"), voci.Select(v => string.Join(SalPercentualiSep.ToString(),
            (v.SalPercentuali ?? new List<double>()).Select(p => p.ToString(System.Globalization.CultureInfo.InvariantCulture)))).ToList());
        // Stored as plain ints, with no unit.
        entity.Set<IList<int>>(schema.GetField("Varianti"), voci.Select(v => v.Variante).ToList());
        // A null date list is formatted as an empty list, so every position still receives a
        // string.
        entity.Set<IList<string>>(schema.GetField("SalDate"),  voci.Select(v => IXVERO.Core.Prezzario.SalDates.Format(v.SalDate ?? new List<DateTime?>())).ToList());
        entity.Set<IList<string>>(schema.GetField("Fasi"),     voci.Select(v => v.FaseId ?? string.Empty).ToList());
        // Six spallette settings are packed into one string per item by OpzioniVoce.Format.
        // ReadFromSchema unpacks them with OpzioniVoce.Parse, so the two calls must stay in step.
        entity.Set<IList<string>>(schema.GetField("OpzioniSpallette"), voci.Select(v =>
            IXVERO.Core.Computo.OpzioniVoce.Format(v.SpalletteMode, v.SpalletteTelaioM, v.SpalletteDavanzale,
                                                   v.Lato, v.RegolaQuantita, v.DetraiAperture)).ToList());
        // Attaches the entity, replacing any previous entity of the v10 schema on this element.
        element.SetEntity(entity);
    }

    /// <summary>
    /// Legge le Voci di Prezzo come <see cref="IXVERO.Core.Prezzario.VoceEP"/> (con la lista di
    /// parametri di misurazione, e la quantità fissa per le voci generiche) — per il Computo:
    /// qui il metodo di misurazione è fondamentale. ReadVoci resta per gli usi leggeri (ricalcolo,
    /// Vista Prezzi, meccanica computo).
    /// </summary>
    public static List<IXVERO.Core.Prezzario.VoceEP> ReadVociAsVoceEP(Element element)
    {
        // Only one description array is stored, so the read description fills both of the
        // constructor's description positions. All other fields, including QuantitaFissa from
        // ReadVoci, are copied across one to one.
        return ReadVoci(element).Select(r => new IXVERO.Core.Prezzario.VoceEP(r.Codice, r.Descrizione, r.Descrizione, r.Um, r.Prezzo)
        {
            Prezzario = r.Prezzario,
            Supercategoria = r.Supercategoria,
            Categoria = r.Categoria,
            Sottocategoria = r.Sottocategoria,
            MisurazioneParams = r.MisurazioneParams,
            CategoriaFissa = r.CategoriaFissa,
            IncidenzaManodopera = r.IncidenzaManodopera,
            IncidenzaMateriali = r.IncidenzaMateriali,
            IncidenzaAttrezzature = r.IncidenzaAttrezzature,
            IncidenzaSicurezza = r.IncidenzaSicurezza,
            SalPercentuali = r.SalPercentuali,
            Variante = r.Variante,
            SalDate = r.SalDate,
            FaseId = r.FaseId,
            SpalletteMode = r.SpalletteMode,
            SpalletteTelaioM = r.SpalletteTelaioM,
            SpalletteDavanzale = r.SpalletteDavanzale,
            Lato = r.Lato,
            RegolaQuantita = r.RegolaQuantita,
            DetraiAperture = r.DetraiAperture,
            QuantitaFissa = r.QuantitaFissa
        }).ToList();
    }

    /// <summary>
    /// Schema.Lookup reports whether a schema version is registered in the session. A true result
    /// therefore says nothing about whether this particular element carries data.
    /// </summary>
    public static bool AnySchemaExists()
    {
        return Schema.Lookup(SchemaGuidV10) is not null ||
               Schema.Lookup(SchemaGuidV9) is not null ||
               Schema.Lookup(SchemaGuidV8) is not null ||
               Schema.Lookup(SchemaGuidV7) is not null ||
               Schema.Lookup(SchemaGuidV6) is not null ||
               Schema.Lookup(SchemaGuidV5) is not null ||
               Schema.Lookup(SchemaGuidV4) is not null ||
               Schema.Lookup(SchemaGuidV3) is not null ||
               Schema.Lookup(SchemaGuidV2) is not null ||
               Schema.Lookup(SchemaGuidOld) is not null;
    }

    /// <summary>
    /// Builds on ReadVociRaw. Only a ProjectInfo element receives QuantitaFissa values. For any
    /// other element the field keeps its default.
    /// </summary>
    public static List<VoceAssignmentRecord> ReadVoci(Element element)
    {
        var vociRaw = ReadVociRaw(element);
        // Per le voci generiche (listino di progetto) la quantità fissa vive su ProjectInfo (indice i + 1).
        if (element is ProjectInfo)
            for (int i = 0; i < vociRaw.Count; i++)
                vociRaw[i].QuantitaFissa = IXVERO.Addin.Revit.ProjectGenericVoceWriter.ReadQuantita(element, i + 1);
        return vociRaw;
    }

    /// <summary>
    /// Tries schema versions from v10 down to the oldest and returns at the first valid entity. An
    /// element holding both a v7 and a v10 entity is therefore read as v10, and the v7 data is
    /// ignored.
    /// </summary>
    private static List<VoceAssignmentRecord> ReadVociRaw(Element element)
    {
        // Lookup returns null when that version is not registered, in which case the element
        // cannot carry an entity of it and the next version is tried.
        var schemaV10 = Schema.Lookup(SchemaGuidV10);
        if (schemaV10 is not null)
        {
            var entity = element.GetEntity(schemaV10);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV10, level: 10);
        }

        var schemaV9 = Schema.Lookup(SchemaGuidV9);
        if (schemaV9 is not null)
        {
            var entity = element.GetEntity(schemaV9);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV9, level: 9);
        }

        var schemaV8 = Schema.Lookup(SchemaGuidV8);
        if (schemaV8 is not null)
        {
            var entity = element.GetEntity(schemaV8);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV8, level: 8);
        }

        var schemaV7 = Schema.Lookup(SchemaGuidV7);
        if (schemaV7 is not null)
        {
            var entity = element.GetEntity(schemaV7);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV7, level: 7);
        }

        var schemaV6 = Schema.Lookup(SchemaGuidV6);
        if (schemaV6 is not null)
        {
            var entity = element.GetEntity(schemaV6);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV6, level: 6);
        }

        var schemaV5 = Schema.Lookup(SchemaGuidV5);
        if (schemaV5 is not null)
        {
            var entity = element.GetEntity(schemaV5);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV5, level: 5);
        }

        var schemaV4 = Schema.Lookup(SchemaGuidV4);
        if (schemaV4 is not null)
        {
            var entity = element.GetEntity(schemaV4);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV4, level: 4);
        }

        var schemaV3 = Schema.Lookup(SchemaGuidV3);
        if (schemaV3 is not null)
        {
            var entity = element.GetEntity(schemaV3);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV3, level: 3);
        }

        var schemaV2 = Schema.Lookup(SchemaGuidV2);
        if (schemaV2 is not null)
        {
            var entity = element.GetEntity(schemaV2);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaV2, level: 2);
        }

        var schemaOld = Schema.Lookup(SchemaGuidOld);
        if (schemaOld is not null)
        {
            var entity = element.GetEntity(schemaOld);
            if (entity.IsValid()) return ReadFromSchema(entity, schemaOld, level: 1);
        }

        // No version had a valid entity on this element, so the caller gets an empty list rather
        // than null.
        return [];
    }

    /// <summary>
    /// The level gates every optional field: each block asks only for fields that exist from that
    /// version onward. Missing fields stay as empty arrays, and the per-item bounds checks turn
    /// those into "", 0 or empty lists.
    /// </summary>
    private static List<VoceAssignmentRecord> ReadFromSchema(Entity entity, Schema schema, int level)
    {
        // Codici sets the item count. Descrizioni, UM and Prezzi are indexed without bounds
        // checks, so they are expected to have at least as many entries as Codici.
        var codici = entity.Get<IList<string>>(schema.GetField("Codici"));
        var descrizioni = entity.Get<IList<string>>(schema.GetField("Descrizioni"));
        var um = entity.Get<IList<string>>(schema.GetField("UM"));
        // Read with the Currency unit used on write, so prices come back unchanged.
        var prezzi = entity.Get<IList<double>>(schema.GetField("Prezzi"), UnitTypeId.Currency);
        var prezzari = entity.Get<IList<string>>(schema.GetField("Prezzari"));

        // Empty arrays act as the "field absent" marker. Every index check below then falls back
        // to a default instead of throwing.
        IList<string> supers = Array.Empty<string>();
        IList<string> cats = Array.Empty<string>();
        IList<string> subs = Array.Empty<string>();
        if (level >= 2)
        {
            supers = entity.Get<IList<string>>(schema.GetField("Supercategorie"));
            cats = entity.Get<IList<string>>(schema.GetField("Categorie"));
            subs = entity.Get<IList<string>>(schema.GetField("Sottocategorie"));
        }

        IList<string> misParams = Array.Empty<string>();
        if (level >= 3)
            misParams = entity.Get<IList<string>>(schema.GetField("ParametriMisurazione"));

        IList<string> catsFisse = Array.Empty<string>();
        if (level >= 4)
            catsFisse = entity.Get<IList<string>>(schema.GetField("CategorieFisse"));

        IList<double> manodopera = Array.Empty<double>();
        IList<double> materiali = Array.Empty<double>();
        IList<double> attrezzature = Array.Empty<double>();
        IList<double> sicurezza = Array.Empty<double>();
        if (level >= 5)
        {
            manodopera = entity.Get<IList<double>>(schema.GetField("IncidenzeManodopera"), UnitTypeId.General);
            materiali = entity.Get<IList<double>>(schema.GetField("IncidenzeMateriali"), UnitTypeId.General);
            attrezzature = entity.Get<IList<double>>(schema.GetField("IncidenzeAttrezzature"), UnitTypeId.General);
            sicurezza = entity.Get<IList<double>>(schema.GetField("IncidenzeSicurezza"), UnitTypeId.General);
        }

        // The Eseguiti field exists only in the v6 schema. v7 replaced it with SalPercentuali, so
        // it is read at level 6 alone.
        IList<bool> eseguitiLegacy = Array.Empty<bool>();  // solo record con SchemaV6 (prima di v7)
        if (level == 6) eseguitiLegacy = entity.Get<IList<bool>>(schema.GetField("Eseguiti"));

        IList<string> salPercentuali = Array.Empty<string>();
        if (level >= 7) salPercentuali = entity.Get<IList<string>>(schema.GetField("SalPercentuali"));

        IList<int> varianti = Array.Empty<int>();
        if (level >= 8) varianti = entity.Get<IList<int>>(schema.GetField("Varianti"));

        IList<string> salDates = Array.Empty<string>();
        if (level >= 9) salDates = entity.Get<IList<string>>(schema.GetField("SalDate"));

        IList<string> fasi = Array.Empty<string>();
        IList<string> spallette = Array.Empty<string>();
        if (level >= 10)
        {
            fasi = entity.Get<IList<string>>(schema.GetField("Fasi"));
            spallette = entity.Get<IList<string>>(schema.GetField("OpzioniSpallette"));
        }

        var list = new List<VoceAssignmentRecord>();
        // Each iteration rebuilds one item from position i of every array.
        for (int i = 0; i < codici.Count; i++)
        {
            // Items from schemas before v10 have no options string. Parse then receives "", and
            // its defaults apply.
            var (spMode, spTelaio, spDav, spLato, regola, detrai) =
                IXVERO.Core.Computo.OpzioniVoce.Parse(i < spallette.Count ? spallette[i] : string.Empty);
            // An empty or missing string yields an empty parameter list. Otherwise split on '|'
            // with empty segments dropped.
            var misRaw = i < misParams.Count ? misParams[i] : string.Empty;
            // For SAL, level 7 and above parse the stored string. A v6 item marked done becomes
            // [100] and one not done becomes empty. Levels 1 to 5 have no SAL data and also give
            // an empty list. Lato keeps only the value 2, and any other parsed value becomes 0.
            list.Add(new VoceAssignmentRecord
            {
                Codice = codici[i],
                Descrizione = descrizioni[i],
                Um = um[i],
                Prezzo = prezzi[i],
                Prezzario = i < prezzari.Count ? prezzari[i] : string.Empty,
                Supercategoria = i < supers.Count ? supers[i] : string.Empty,
                Categoria = i < cats.Count ? cats[i] : string.Empty,
                Sottocategoria = i < subs.Count ? subs[i] : string.Empty,
                MisurazioneParams = string.IsNullOrEmpty(misRaw)
                    ? new List<string>()
                    : misRaw.Split(new[] { MisurazioneParamSep }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                CategoriaFissa = i < catsFisse.Count ? catsFisse[i] : string.Empty,
                IncidenzaManodopera = i < manodopera.Count ? manodopera[i] : 0,
                IncidenzaMateriali = i < materiali.Count ? materiali[i] : 0,
                IncidenzaAttrezzature = i < attrezzature.Count ? attrezzature[i] : 0,
                IncidenzaSicurezza = i < sicurezza.Count ? sicurezza[i] : 0,
                // SAL: dalla v7 stringa "0|10|100"; i record precedenti avevano solo Eseguiti (bool),
                // promosso a 100 se completata.
                SalPercentuali = level >= 7
                    ? ParseSalPercentuali(i < salPercentuali.Count ? salPercentuali[i] : string.Empty)
                    : (i < eseguitiLegacy.Count && eseguitiLegacy[i] ? new List<double> { 100 } : new List<double>()),
                Variante = i < varianti.Count ? varianti[i] : 0,
                SalDate = IXVERO.Core.Prezzario.SalDates.Parse(i < salDates.Count ? salDates[i] : string.Empty),
                FaseId = i < fasi.Count ? fasi[i] : string.Empty,
                SpalletteMode = spMode,
                SpalletteTelaioM = spTelaio,
                SpalletteDavanzale = spDav,
                Lato = spLato == 2 ? 2 : 0,
                RegolaQuantita = regola,
                DetraiAperture = detrai
            });
        }
        // The list has one record per code, in stored order, matching the order Write used.
        return list;
    }

    /// <summary>
    /// Turns a stored SAL string back into percentages. For example, "10|100" gives [10, 100],
    /// "10||100" also gives [10, 100] because empty segments are dropped, and "" gives an empty
    /// list. A segment that is not a number makes double.Parse throw a FormatException.
    /// </summary>
    private static List<double> ParseSalPercentuali(string raw)
    {
        // Null or empty input returns an empty list without calling Split.
        if (string.IsNullOrEmpty(raw)) return new List<double>();
        return raw.Split(new[] { SalPercentualiSep }, StringSplitOptions.RemoveEmptyEntries)
                  .Select(s => double.Parse(s, System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture))
                  .ToList();
    }
}
