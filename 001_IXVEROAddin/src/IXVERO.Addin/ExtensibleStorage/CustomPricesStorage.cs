/*
 * Persists the custom price entries as one Extensible Storage entity on the Project Information
 * element, with one string array per field and entries matched by index. Write formats every
 * number with the invariant round-trip format and packs the four incidences into one
 * pipe-separated string. Read parses these values back, using 0.0 for anything missing or
 * unreadable. It tags each rebuilt entry as custom and assigns it NuovoPrezzoInput.NomePrezzario.
 * The schema is created on the first Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.ExtensibleStorage
{
    /// <summary>
    /// I prezzi personalizzati, salvati sulla scheda Project Info del modello: un array
    /// per campo, con le quattro incidenze unite in una stringa separata da `|`.
    /// </summary>
    public static class CustomPricesStorage
    {
        private static readonly Guid SchemaGuid = new Guid("c7d2a9e4-1b63-4f08-8a5d-0e3b6c9f2d17");
        private const string SchemaName = "IXVERO_PrezziPersonalizzati";

        public static List<VoceEP> Read(Document doc)
        {
            var result = new List<VoceEP>();
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema == null)
                return result;

            Entity entity = doc.ProjectInformation.GetEntity(schema);
            if (!entity.IsValid())
                return result;

            IList<string> codici = entity.Get<IList<string>>(schema.GetField("Codici"));
            IList<string> descrizioni = entity.Get<IList<string>>(schema.GetField("DesRidotte"));
            IList<string> desEstese = entity.Get<IList<string>>(schema.GetField("DesEstese"));
            IList<string> unita = entity.Get<IList<string>>(schema.GetField("UM"));
            IList<string> prezzi = entity.Get<IList<string>>(schema.GetField("Prezzi"));
            IList<string> incidenze = entity.Get<IList<string>>(schema.GetField("Incidenze"));

            // The code array drives the loop, so the number of entries read equals the number of
            // stored codes.
            for (int i = 0; i < codici.Count; i++)
            {
                // A missing or empty incidence string splits into one empty part, which Parse
                // turns into 0.0, and padding then fills the list to four. For example, "0.3|0.5"
                // gives 0.3, 0.5, 0, 0. Parts beyond the fourth are ignored.
                List<double> inc = (i < incidenze.Count ? incidenze[i] : string.Empty)
                    .Split('|').Select(Parse).ToList();
                while (inc.Count < 4) inc.Add(0.0);

                // A missing price becomes 0.0, and every entry is marked custom whatever was
                // saved.
                result.Add(new VoceEP(codici[i], descrizioni[i], desEstese[i], unita[i], i < prezzi.Count ? Parse(prezzi[i]) : 0.0)
                {
                    IncidenzaManodopera = inc[0], IncidenzaMateriali = inc[1],
                    IncidenzaAttrezzature = inc[2], IncidenzaSicurezza = inc[3],
                    Prezzario = NuovoPrezzoInput.NomePrezzario,
                    IsPersonalizzato = true
                });
            }
            return result;
        }

        public static void Write(Document doc, IReadOnlyList<VoceEP> voci)
        {
            // The schema is built only when its GUID is not yet registered.
            Schema schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
            var entity = new Entity(schema);
            entity.Set<IList<string>>(schema.GetField("Codici"), voci.Select(v => v.Codice).ToList());
            // Null descriptions are stored as empty strings. Codice and Um are stored as given.
            entity.Set<IList<string>>(schema.GetField("DesRidotte"), voci.Select(v => v.DesRidotta ?? string.Empty).ToList());
            entity.Set<IList<string>>(schema.GetField("DesEstese"), voci.Select(v => v.DesEstesa ?? string.Empty).ToList());
            entity.Set<IList<string>>(schema.GetField("UM"), voci.Select(v => v.Um).ToList());
            entity.Set<IList<string>>(schema.GetField("Prezzi"), voci.Select(v => Format(v.Prezzo)).ToList());
            // The four values are joined in the order IncidenzaManodopera, IncidenzaMateriali,
            // IncidenzaAttrezzature, IncidenzaSicurezza, which is the same order Read assigns from
            // positions 0 to 3. For example, 0.25, 0.5, 0, 0.1 becomes "0.25|0.5|0|0.1".
            entity.Set<IList<string>>(schema.GetField("Incidenze"),
                voci.Select(v => string.Join("|", new[] {v.IncidenzaManodopera, v.IncidenzaMateriali, v.IncidenzaAttrezzature, v.IncidenzaSicurezza}.Select(Format))).ToList());
            doc.ProjectInformation.SetEntity(entity);
        }

        /// <summary>
        /// The "R" format with the invariant culture writes a decimal point and enough digits for
        /// Parse to rebuild the same double, whatever the user's locale.
        /// </summary>
        private static string Format(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        private static double Parse(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;

        private static Schema CreateSchema()
        {
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddArrayField("Codici", typeof(string));
            builder.AddArrayField("DesRidotte", typeof(string));
            builder.AddArrayField("DesEstese", typeof(string));
            builder.AddArrayField("UM", typeof(string));
            builder.AddArrayField("Prezzi", typeof(string));
            builder.AddArrayField("Incidenze", typeof(string));
            return builder.Finish();
        }
    }
}
