/*
 * Saves and restores the schedule as one Extensible Storage entity on the model's Project
 * Information element. Write turns the unit, start and count into strings and the non-empty period
 * sets into two parallel arrays, creating the schema on first use. Read reverses this and keeps
 * the defaults of a fresh CronoprogrammaData wherever the schema, the entity or a single value is
 * missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using IXVERO.Core.Cronoprogramma;

namespace IXVERO.Addin.ExtensibleStorage
{
    /// <summary>
    /// Il cronoprogramma, salvato sulla scheda Project Info come gli alberi delle fasi.
    ///
    /// Per ogni fase si scrivono due stringhe parallele: l'id del nodo e i suoi periodi,
    /// in due array della stessa lunghezza.
    /// </summary>
    public static class CronoprogrammaStorage
    {
        /// <summary>
        /// Read finds the stored entity only through this GUID, so changing it leaves previously
        /// saved schedules unreachable.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("4a216232-6ee6-460e-a4b8-c61ac45ce447");
        private const string SchemaName = "IXVERO_Cronoprogramma";

        public static CronoprogrammaData Read(Document doc)
        {
            var data = new CronoprogrammaData();
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema == null)
                return data;

            Entity entity = doc.ProjectInformation.GetEntity(schema);
            if (!entity.IsValid())
                return data;

            if (Enum.TryParse(entity.Get<string>(schema.GetField("Unit")), out ScaleUnit unit))
                data.Unit = unit;

            // An empty Start, which Write stores when data.Start is null, fails this exact parse
            // and leaves Start at its default, as does any text not in the eight-digit
            // year-month-day form.
            if (DateTime.TryParseExact(entity.Get<string>(schema.GetField("Start")), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start))
                data.Start = start;

            if (int.TryParse(entity.Get<string>(schema.GetField("Count")),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                data.Count = count;

            IList<string> ids = entity.Get<IList<string>>(schema.GetField("NodeIds"));
            IList<string> ranges = entity.Get<IList<string>>(schema.GetField("Ranges"));

            // Se le due liste non tornano si tengono solo le coppie intere.
            int coppie = Math.Min(ids.Count, ranges.Count);
            for (int i = 0; i < coppie; i++)
            {
                var periodi = DateRangeSet.Parse(ranges[i]);
                // Empty sets are skipped, matching Write. A repeated id overwrites the earlier
                // pair, so the last one wins.
                if (!periodi.IsEmpty)
                    data.Periods[ids[i]] = periodi;
            }

            return data;
        }

        public static void Write(Document doc, CronoprogrammaData data)
        {
            Schema schema = GetOrCreateSchema();
            // A fresh entity is filled and stored, so each save replaces all five fields together
            // instead of updating them one at a time.
            var entity = new Entity(schema);
            entity.Set(schema.GetField("Unit"), data.Unit.ToString());
            entity.Set(schema.GetField("Start"),
                data.Start?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty);
            entity.Set(schema.GetField("Count"), data.Count.ToString(CultureInfo.InvariantCulture));

            // Dropping empty sets before splitting keys from values keeps NodeIds and Ranges the
            // same length and aligned by index, which Read relies on.
            var periodi = data.Periods.Where(kv => !kv.Value.IsEmpty).ToList();
            entity.Set<IList<string>>(schema.GetField("NodeIds"), periodi.Select(kv => kv.Key).ToList());
            entity.Set<IList<string>>(schema.GetField("Ranges"), periodi.Select(kv => kv.Value.ToStorage()).ToList());

            doc.ProjectInformation.SetEntity(entity);
        }

        private static Schema GetOrCreateSchema()
        {
            // Reusing the registered schema avoids building the same GUID twice. The field names
            // below must match the ones Read and Write use.
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null)
                return existing;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Unit", typeof(string));
            builder.AddSimpleField("Start", typeof(string));
            builder.AddSimpleField("Count", typeof(string));
            builder.AddArrayField("NodeIds", typeof(string));
            builder.AddArrayField("Ranges", typeof(string));
            return builder.Finish();
        }
    }
}
