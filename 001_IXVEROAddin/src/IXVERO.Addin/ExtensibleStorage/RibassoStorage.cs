/*
 * Persists the auction-discount settings in one ProjectInformation entity. The mode is stored as
 * an int, the general percentage as a string, and the per-code percentages as parallel string
 * arrays of codes and values. Percentages go through Format and Parse with the invariant culture,
 * so a value written under one regional setting reads back the same under another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>Persistenza di documento (ProjectInfo) del ribasso d'asta. Le percentuali sono serializzate
/// con cultura invariante; mode e generale in campi semplici, i per-codice in due array paralleli.</summary>
public static class RibassoStorage
{
    private static readonly Guid SchemaGuid = new("5c1e8a37-2d4b-4f90-b6a3-7e9d0c2f1b48");
    private const string SchemaName = "IXVERO_Ribasso";

    public static RibassoSettings Read(Document doc)
    {
        var result = new RibassoSettings();
        var schema = Schema.Lookup(SchemaGuid);
        if (schema == null) return result;
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return result;
        // The stored int is cast straight back to RibassoMode.
        result.Mode = (RibassoMode)entity.Get<int>(schema.GetField("Mode"));
        result.GeneralePercent = Parse(entity.Get<string>(schema.GetField("Generale")));
        var codici = entity.Get<IList<string>>(schema.GetField("Codici"));
        var valori = entity.Get<IList<string>>(schema.GetField("Percentuali"));
        // Pairs beyond the shorter array are ignored, and a repeated code keeps its last value.
        for (int i = 0; i < codici.Count && i < valori.Count; i++)
            result.PerCodice[codici[i]] = Parse(valori[i]);
        return result;
    }

    public static void Write(Document doc, RibassoSettings settings)
    {
        var schema = GetOrCreateSchema();
        var entity = new Entity(schema);
        entity.Set(schema.GetField("Mode"), (int)settings.Mode);
        entity.Set(schema.GetField("Generale"), Format(settings.GeneralePercent));
        // Codes and percentages come from two separate enumerations of PerCodice, which relies on
        // Keys and Values coming out in matching order.
        entity.Set<IList<string>>(schema.GetField("Codici"), settings.PerCodice.Keys.ToList());
        entity.Set<IList<string>>(schema.GetField("Percentuali"), settings.PerCodice.Values.Select(Format).ToList());
        doc.ProjectInformation.SetEntity(entity);
    }

    /// <summary>
    /// "R" round-trips the double with '.' as the decimal separator, so 12.5 becomes "12.5".
    /// </summary>
    private static string Format(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Empty or unparseable text reads as 0 instead of throwing.
    /// </summary>
    private static double Parse(string s)
        => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0d;

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null) return existing;
        var sb = new SchemaBuilder(SchemaGuid);
        sb.SetSchemaName(SchemaName);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Public);
        sb.AddSimpleField("Mode", typeof(int));
        sb.AddSimpleField("Generale", typeof(string));
        sb.AddArrayField("Codici", typeof(string));
        sb.AddArrayField("Percentuali", typeof(string));
        return sb.Finish();
    }
}
