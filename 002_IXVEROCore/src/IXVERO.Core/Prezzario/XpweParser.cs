/*
 * Loads an XML price-list file from a path and turns each EPItem element that has a code and a
 * unit into a VoceEP. Price and four cost-share fields are read as invariant-culture numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace IXVERO.Core.Prezzario
{
    public static class XpweParser
    {
        public static List<VoceEP> Parse(string path)
        {
            var result = new List<VoceEP>();
            // DTDs are skipped and no resolver is set, so no external resources are fetched while
            // loading.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            XDocument doc;
            using (var reader = XmlReader.Create(path, settings))
                doc = XDocument.Load(reader);

            foreach (XElement item in doc.Descendants("EPItem"))
            {
                string codice = GetChildText(item, "Tariffa").Trim();
                string um     = GetChildText(item, "UnMisura").Trim();

                // Items whose Tariffa or UnMisura is missing or only whitespace are dropped.
                if (string.IsNullOrEmpty(codice) || string.IsNullOrEmpty(um)) continue;

                string desRid = GetChildText(item, "DesRidotta").Trim();
                string desEst = GetChildText(item, "DesEstesa").Trim();

                // Float style accepts a dot decimal but no thousands separator: "12.50" gives
                // 12.5, while "12,50" fails and becomes 0.
                if (!double.TryParse(GetChildText(item, "Prezzo1", "0").Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double prezzo))
                    prezzo = 0.0;

                var voce = new VoceEP(codice, desRid, desEst, um, prezzo)
                {
                    IncidenzaManodopera  = ParsePercent(GetChildText(item, "IncMDO")),
                    IncidenzaMateriali   = ParsePercent(GetChildText(item, "IncMAT")),
                    IncidenzaAttrezzature= ParsePercent(GetChildText(item, "IncATTR")),
                    IncidenzaSicurezza   = ParsePercent(GetChildText(item, "IncSIC")),
                };
                result.Add(voce);
            }
            return result;
        }

        /// <summary>
        /// Looks up a direct child by a name with no namespace; a missing child yields the
        /// fallback.
        /// </summary>
        private static string GetChildText(XElement parent, string childName, string fallback = "")
            => parent.Element(childName)?.Value ?? fallback;

        private static double ParsePercent(string text)
        {
            // Missing or unparseable shares become 0; values are kept as read, with no range
            // check.
            if (!double.TryParse(text.Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return 0.0;
            return v;
        }
    }
}
