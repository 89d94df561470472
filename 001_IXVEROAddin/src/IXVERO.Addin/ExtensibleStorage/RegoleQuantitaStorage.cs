/*
 * Holds legacy project-wide quantity rules, keyed by EP code, in a ProjectInformation entity as
 * parallel arrays of codes and serialized rules. EnsureMigrated reads them and copies each
 * matching rule onto the per-owner entries read and written through VoceEpSchemaStorage. It only
 * fills entries that have neither a rule nor a fixed quantity. It then deletes the legacy entity,
 * so later calls find nothing to migrate. Write keeps the old format writable, sorted by code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>Regole Quantita'/UM legacy di progetto (codice EP -> regola), salvate in ProjectInformation;
/// EnsureMigrated le sposta sulle singole assegnazioni.</summary>
public static class RegoleQuantitaStorage
{
    // Schema legacy delle regole di progetto.
    private static readonly Guid SchemaGuid = new("e1a6c3d8-4b27-4f95-b0c1-8d2e7a5f3b64");
    private const string SchemaName = "IXVERO_RegoleQuantita";

    /// <summary>Legge le regole legacy di progetto (codice -> regola) per la migrazione.</summary>
    public static Dictionary<string, QuantityRule> Read(Document doc)
    {
        // Codes match case-insensitively, so "A01" and "a01" are one key and the later array entry
        // wins.
        var result = new Dictionary<string, QuantityRule>(StringComparer.OrdinalIgnoreCase);
        var schema = Schema.Lookup(SchemaGuid);
        if (schema == null) return result;
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return result;
        var codici = entity.Get<IList<string>>(schema.GetField("Codici"));
        var regole = entity.Get<IList<string>>(schema.GetField("Regole"));
        // Only positions present in both arrays are read, and a rule that QuantityRule.Parse
        // returns null for is skipped.
        for (int i = 0; i < codici.Count && i < regole.Count; i++)
        {
            var rule = QuantityRule.Parse(regole[i]);
            if (rule != null) result[codici[i]] = rule;
        }
        return result;
    }

    /// <summary>Migrazione one-shot: copia le regole legacy di progetto sulle assegnazioni prive di
    /// regola e di quantita' fissa (per codice EP) e cancella lo schema legacy.</summary>
    public static void EnsureMigrated(Document doc)
    {
        var legacy = Read(doc);
        // With no legacy rules, nothing changes and no transaction is opened.
        if (legacy.Count == 0) return;
        // If the caller already has a transaction open, the migration runs inside it; otherwise it
        // runs in its own transaction, committed here.
        if (doc.IsModifiable)
        {
            Migrate(doc, legacy);
        }
        else
        {
            using var tx = new Transaction(doc, "IXVERO: regole Quantita'/UM sulle singole assegnazioni");
            tx.Start();
            Migrate(doc, legacy);
            tx.Commit();
        }
    }

    private static void Migrate(Document doc, IReadOnlyDictionary<string, QuantityRule> legacy)
    {
        foreach (var owner in ModelElements.WithProjectInfo(doc))
        {
            var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(owner);
            bool changed = false;
            foreach (var voce in voci)
            {
                // An entry that already has its own rule or a fixed quantity keeps it; the legacy
                // rule only fills entries that have neither.
                if (voce.RegolaQuantita != null) continue;
                if (voce.QuantitaFissa.HasValue) continue;
                if (legacy.TryGetValue(voce.Codice, out var legacyRule))
                {
                    voce.RegolaQuantita = legacyRule.Clone();
                    changed = true;
                }
            }
            // Owners whose entries were not touched are not rewritten.
            if (changed) VoceEpSchemaStorage.Write(owner, voci);
        }
        var legacySchema = Schema.Lookup(SchemaGuid);
        // Removing the legacy entity makes Read return an empty dictionary from then on, which is
        // what keeps EnsureMigrated one-shot.
        if (legacySchema != null) doc.ProjectInformation.DeleteEntity(legacySchema);
    }

    public static void Write(Document doc, IReadOnlyDictionary<string, QuantityRule> rules)
    {
        var schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
        var entity = new Entity(schema);
        // Sorting by code keeps the two arrays aligned and their order the same on every write.
        var ordered = rules.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        entity.Set<IList<string>>(schema.GetField("Codici"), ordered.Select(kv => kv.Key).ToList());
        entity.Set<IList<string>>(schema.GetField("Regole"), ordered.Select(kv => kv.Value.Serialize()).ToList());
        doc.ProjectInformation.SetEntity(entity);
    }

    private static Schema CreateSchema()
    {
        var sb = new SchemaBuilder(SchemaGuid);
        sb.SetSchemaName(SchemaName);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Public);
        sb.AddArrayField("Codici", typeof(string));
        sb.AddArrayField("Regole", typeof(string));
        return sb.Finish();
    }
}
