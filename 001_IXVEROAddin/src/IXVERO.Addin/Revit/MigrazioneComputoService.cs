/*
 * Copies the cost items stored on each element of an older model onto the matching elements of an
 * updated model, and builds a report of the result. Run reads both documents first: it collects
 * source elements that carry items and every target instance, keys them, matches them, and maps
 * source phases to target phases. Inside one target transaction it copies project-level data,
 * prepares rollup parameters, and migrates each match and then the project-information items.
 * After the commit, the report is filled with target elements nobody matched and with new target
 * elements that may need items. Any exception rolls the transaction back and propagates, so no
 * partial report is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Reporting;
using IXVERO.Core.Migrazione;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.Revit
{
    /// <summary>
    /// Migrazione del computo da un modello IXVERO precedente a un modello
    /// aggiornato: riconosce gli elementi, copia le voci con il mapping delle
    /// fasi e produce il report. Tutto avviene nel documento di destinazione
    /// dentro una transazione unica.
    /// </summary>
    public static class MigrazioneComputoService
    {
        public static MigrationReport Run(Document source, Document target, MigrazioneOptions options)
        {
            var report = new MigrationReport
            {
                SourceTitle = source.Title,
                TargetTitle = target.Title,
                Date = DateTime.Now,
            };

            // Project information is excluded here and handled separately by MigrateProjectVoci,
            // so it never goes through the matcher.
            var sourceInfoId = source.ProjectInformation.Id;
            var sourceElements = ModelElements.WithProjectInfo(source)
                .Where(e => e.Id != sourceInfoId
                            && Addin.ExtensibleStorage.VoceEpSchemaStorage.ReadVoci(e).Count > 0)
                .ToList();

            var targetInfoId = target.ProjectInformation.Id;
            var targetAll = new List<Element>();
            foreach (var e in new FilteredElementCollector(target).WhereElementIsNotElementType())
                if (e.Id != targetInfoId) targetAll.Add(e);

            // When two target elements share the same key, the later one wins in targetByKey, but
            // both keys stay in targetKeys.
            var targetByKey = new Dictionary<ElementKey, Element>();
            var targetKeys = new List<ElementKey>(targetAll.Count);
            foreach (var e in targetAll)
            {
                var key = KeyOf(e);
                targetKeys.Add(key);
                targetByKey[key] = e;
            }

            // The loop below pairs matches[i] with sourceElements[i], so the matcher's result must
            // keep the order and length of the source key list.
            var matches = MigrationMatcher.MatchAll(sourceElements.Select(KeyOf).ToList(), targetKeys);

            // Built before the transaction because it only reads phases; unmapped phases add
            // warnings to the report here.
            var phaseMap = BuildPhaseMap(source, target, report);

            using (var t = new Transaction(target, "Migrazione computo IXVERO"))
            {
                t.Start();
                try
                {
                    VoceEpSchemaStorage.GetOrCreateSchema();

                    if (options.CopiaDatiProgetto)
                        CopyProjectData(source, target, matches, targetByKey, report);

                    // Collects the distinct categories of matched target elements, keeping the
                    // first Category object seen per id, so EnsureAll gets each category once.
                    var usedCategories = matches
                        .Where(m => m.Target != null)
                        .Select(m => targetByKey[m.Target].Category)
                        .Where(c => c != null)
                        .GroupBy(c => c.Id.Value)
                        .Select(g => g.First())
                        .ToList();
                    // This runs before the element loop, so every element migrated below belongs
                    // to a category already passed to EnsureAll.
                    if (usedCategories.Count > 0)
                        EpRollupParameters.EnsureAll(target, usedCategories);

                    for (int i = 0; i < matches.Count; i++)
                        report.Elements.Add(MigrateElement(source, target,
                            sourceElements[i], matches[i], targetByKey, phaseMap, options));

                    MigrateProjectVoci(source, target, phaseMap, options, report);

                    t.Commit();
                }
                catch
                {
                    // Rolls back only a transaction that is still open, then rethrows the original
                    // exception.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    throw;
                }
            }

            // Built from report entries, so it also holds the target project-information id; that
            // id never appears in targetAll.
            var matchedTargetIds = new HashSet<long>(
                report.Elements.Where(e => e.TargetId != null).Select(e => e.TargetId.Value));
            foreach (var tgt in targetAll)
            {
                if (matchedTargetIds.Contains(tgt.Id.Value)) continue;
                // Lines returns nothing for elements without items, so only unmatched target
                // elements that carry items add lines here.
                report.OtherTargetLines.AddRange(Lines(target, tgt));
            }

            CollectNewElements(source, sourceElements, matches, targetAll, report);

            return report;
        }

        /// <summary>
        /// A missing category becomes 0 and a missing UniqueId becomes an empty string, so every
        /// element yields a key.
        /// </summary>
        static ElementKey KeyOf(Element el)
        {
            long cat = el.Category?.Id.Value ?? 0L;
            return new ElementKey(el.UniqueId ?? string.Empty, el.Id.Value, cat);
        }

        /// <summary>
        /// Outcomes are NonRiassociato when there is no target, VociEsistentiMantenute when the
        /// target already has items and replacement is off, and Migrato otherwise. Source lines are
        /// read before any write; target lines are read afterwards, so they show either the kept or
        /// the newly written items.
        /// </summary>
        static MigrationElement MigrateElement(
            Document source, Document target,
            Element src, ElementMatch match,
            IReadOnlyDictionary<ElementKey, Element> targetByKey,
            IReadOnlyDictionary<string, string> phaseMap, MigrazioneOptions options)
        {
            var me = new MigrationElement
            {
                SourceId = src.Id.Value,
                Method = match.Method,
                Categoria = src.Category?.Name ?? string.Empty,
                TipoSorgente = TypeLabel(source, src),
            };
            me.SourceLines.AddRange(Lines(source, src));

            if (match.Target == null)
            {
                me.Outcome = MigrationOutcome.NonRiassociato;
                return me;
            }

            var tgt = targetByKey[match.Target];
            me.TargetId = tgt.Id.Value;
            me.TipoAggiornato = TypeLabel(target, tgt);

            if (!options.SostituisciVociEsistenti
                && VoceEpSchemaStorage.ReadVoci(tgt).Count > 0)
            {
                me.Outcome = MigrationOutcome.VociEsistentiMantenute;
            }
            else
            {
                // Phase ids are remapped on the read copy before writing, and the rollup
                // parameters are refreshed from the same list.
                var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(src);
                RemapPhases(voci, phaseMap);
                VoceEpSchemaStorage.Write(tgt, voci);
                RollupParamsWriter.Update(target, tgt, voci);
                me.Outcome = MigrationOutcome.Migrato;
            }

            me.TargetLines.AddRange(Lines(target, tgt));
            return me;
        }

        /// <summary>
        /// Same rules as MigrateElement, applied to the project-information element of each
        /// document. Nothing is added to the report when the source has no project-level items.
        /// </summary>
        static void MigrateProjectVoci(Document source, Document target,
            IReadOnlyDictionary<string, string> phaseMap, MigrazioneOptions options,
            MigrationReport report)
        {
            var srcInfo = source.ProjectInformation;
            var tgtInfo = target.ProjectInformation;
            var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(srcInfo);
            if (voci.Count == 0) return;

            var me = new MigrationElement
            {
                SourceId = srcInfo.Id.Value,
                TargetId = tgtInfo.Id.Value,
                Method = MatchMethod.UniqueId,
                Categoria = "Voci generiche di progetto",
                TipoSorgente = "Informazioni di progetto",
                TipoAggiornato = "Informazioni di progetto",
            };
            me.SourceLines.AddRange(Lines(source, srcInfo));

            if (!options.SostituisciVociEsistenti
                && VoceEpSchemaStorage.ReadVoci(tgtInfo).Count > 0)
            {
                me.Outcome = MigrationOutcome.VociEsistentiMantenute;
            }
            else
            {
                RemapPhases(voci, phaseMap);
                VoceEpSchemaStorage.Write(tgtInfo, voci);
                RollupParamsWriter.Update(target, tgtInfo, voci);
                me.Outcome = MigrationOutcome.Migrato;
            }

            me.TargetLines.AddRange(Lines(target, tgtInfo));
            report.Elements.Add(me);
        }

        /// <summary>
        /// Pairs each stored item with the quantity entry at the same index, so Quantities must
        /// return one entry per item in the same order.
        /// </summary>
        static List<MigrationLine> Lines(Document doc, Element el)
        {
            var voci = VoceEpSchemaStorage.ReadVoci(el);
            if (voci.Count == 0) return new List<MigrationLine>();
            var qty = VociReportDataCollector.Quantities(doc, el, voci);
            return voci.Select((r, i) => new MigrationLine
            {
                Codice = r.Codice, Descrizione = r.Descrizione, Um = r.Um,
                Prezzo = r.Prezzo, Quantita = qty[i].Quantita, Importo = qty[i].Importo,
            }).ToList();
        }

        /// <summary>
        /// Gives "Family: Type" when the type has a family name, only the type name when it does
        /// not, and the element name when the element has no type element.
        /// </summary>
        static string TypeLabel(Document doc, Element el)
        {
            if (doc.GetElement(el.GetTypeId()) is ElementType et)
            {
                var family = et.FamilyName;
                return string.IsNullOrEmpty(family) ? et.Name : family + ": " + et.Name;
            }
            return el.Name ?? string.Empty;
        }

        /// <summary>
        /// Maps source phase UniqueId to target phase UniqueId. The same phase element is tried
        /// first, then a case-insensitive name match, and otherwise an empty string, which clears
        /// the phase on the migrated items. If two target phases share a name under this comparer,
        /// the later one wins.
        /// </summary>
        static Dictionary<string, string> BuildPhaseMap(Document source, Document target,
            MigrationReport report)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var byName = new Dictionary<string, Phase>(StringComparer.CurrentCultureIgnoreCase);
            foreach (Phase p in target.Phases) byName[p.Name] = p;

            foreach (Phase sp in source.Phases)
            {
                var direct = target.GetElement(sp.UniqueId) as Phase;
                if (direct != null)
                {
                    map[sp.UniqueId] = direct.UniqueId;
                }
                else if (byName.TryGetValue(sp.Name, out var byNameHit))
                {
                    map[sp.UniqueId] = byNameHit.UniqueId;
                }
                else
                {
                    map[sp.UniqueId] = string.Empty;
                    report.Warnings.Add(
                        $"La fase \"{sp.Name}\" non esiste nel modello aggiornato: "
                        + "le voci riferite a questa fase restano senza filtro di fase.");
                }
            }
            return map;
        }

        /// <summary>
        /// Items with no phase, or a phase id absent from the map, keep their current value. A
        /// mapped empty string clears the phase.
        /// </summary>
        static void RemapPhases(List<VoceEP> voci, IReadOnlyDictionary<string, string> phaseMap)
        {
            foreach (var v in voci)
            {
                if (!string.IsNullOrEmpty(v.FaseId) && phaseMap.TryGetValue(v.FaseId, out var dst))
                    v.FaseId = dst;
            }
        }

        /// <summary>
        /// Each block writes to the target only when the source holds data, so empty source
        /// sections leave the target's own data as it is. Selection groups are the only data that
        /// is rewritten, because they reference elements by UniqueId.
        /// </summary>
        static void CopyProjectData(
            Document source, Document target,
            IReadOnlyList<ElementMatch> matches,
            IReadOnlyDictionary<ElementKey, Element> targetByKey,
            MigrationReport report)
        {
            var wbs = WbsTreeStorage.Read(source);
            if (wbs.Count > 0)
            {
                WbsTreeStorage.Write(target, wbs);
                report.ProjectData.Add($"Struttura WBS ({wbs.Count} nodi)");
            }

            var categorie = CategorieTreeStorage.Read(source);
            if (categorie.Count > 0)
            {
                CategorieTreeStorage.Write(target, categorie);
                report.ProjectData.Add($"Struttura Categorie ({categorie.Count} nodi)");
            }

            var fasi = SalPhasesStorage.Read(source);
            if (fasi.Count > 0)
            {
                SalPhasesStorage.Write(target, fasi);
                report.ProjectData.Add($"Fasi SAL ({fasi.Count})");
            }

            var varianti = VariantiStorage.Read(source);
            if (varianti.Count > 0)
            {
                VariantiStorage.Write(target, varianti);
                report.ProjectData.Add($"Varianti ({varianti.Count})");
            }

            var rules = RegoleQuantitaStorage.Read(source);
            if (rules.Count > 0)
            {
                RegoleQuantitaStorage.Write(target, rules);
                report.ProjectData.Add($"Regole di Gestione quantita'/UM ({rules.Count})");
            }

            var ribasso = RibassoStorage.Read(source);
            // The discount is copied when any mode other than Off is set or when per-code entries
            // exist.
            if (ribasso.Mode != IXVERO.Core.Computo.RibassoMode.Off
                || ribasso.PerCodice.Count > 0)
            {
                RibassoStorage.Write(target, ribasso);
                report.ProjectData.Add("Ribasso d'asta");
            }

            var prices = CustomPricesStorage.Read(source);
            if (prices.Count > 0)
            {
                CustomPricesStorage.Write(target, prices);
                report.ProjectData.Add($"Nuovi prezzi ({prices.Count})");
            }

            var gruppi = GruppiSelezioneStorage.Read(source);
            if (gruppi.Count > 0)
            {
                // Membership is resolved in order: the matched target's UniqueId, then the same
                // UniqueId if it exists in the target, otherwise the member is dropped and
                // counted. For example, a group with three members, one matched, one present under
                // the same id and one absent, keeps two and adds 1 to miss.
                var map = matches.Where(m => m.Target != null)
                    .ToDictionary(m => m.Source.UniqueId, m => targetByKey[m.Target].UniqueId, StringComparer.Ordinal);
                int miss = 0;
                foreach (var g in gruppi)
                {
                    var nuovi = new List<string>();
                    foreach (var uid in g.UniqueIds)
                    {
                        if (map.TryGetValue(uid, out var destUid)) nuovi.Add(destUid);
                        else if (target.GetElement(uid) != null) nuovi.Add(uid);
                        else miss++;
                    }
                    g.UniqueIds = nuovi;
                }
                GruppiSelezioneStorage.Write(target, gruppi);
                report.ProjectData.Add($"Gruppi di selezione ({gruppi.Count})");
                if (miss > 0)
                    report.Warnings.Add(
                        $"{miss} membri dei gruppi di selezione non esistono nel modello aggiornato "
                        + "e sono stati tolti dai gruppi.");
            }

        }

        /// <summary>
        /// Lists target elements that look new: they are in a category used by the migrated source
        /// elements, are unmatched, carry no items, and have no element with the same UniqueId in
        /// the source. For each one, it suggests the item codes found on source elements with the
        /// same type label.
        /// </summary>
        static void CollectNewElements(
            Document source,
            IReadOnlyList<Element> sourceElements,
            IReadOnlyList<ElementMatch> matches,
            IReadOnlyList<Element> targetAll,
            MigrationReport report)
        {
            var sourceCategoryIds = new HashSet<long>(
                sourceElements.Select(e => e.Category?.Id.Value ?? 0L).Where(id => id != 0));

            // Groups the item codes of source elements by type label. The ordinal SortedSet
            // removes duplicates and fixes the order of the joined list.
            var voceByType = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            foreach (var e in sourceElements)
            {
                var tl = TypeLabel(source, e);
                if (!voceByType.TryGetValue(tl, out var set))
                    voceByType[tl] = set = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var v in VoceEpSchemaStorage.ReadVoci(e)) set.Add(v.Codice);
            }

            // Built from the matcher result rather than the report, using the element id held in
            // the target key.
            var matchedTargetIds = new HashSet<long>(
                matches.Where(m => m.Target != null).Select(m => m.Target.Id));
            // The target document is taken from the first element; when the list is empty the loop
            // below does not run, so a null here is never used.
            var tgtDoc = targetAll.Count > 0 ? targetAll[0].Document : null;

            foreach (var e in targetAll)
            {
                var cat = e.Category;
                if (cat == null || !sourceCategoryIds.Contains(cat.Id.Value)) continue;
                if (matchedTargetIds.Contains(e.Id.Value)) continue;
                if (VoceEpSchemaStorage.ReadVoci(e).Count > 0) continue;
                if (source.GetElement(e.UniqueId) != null) continue;

                var tl = TypeLabel(tgtDoc, e);
                report.NewElements.Add(new MigrationNewElement
                {
                    Id = e.Id.Value,
                    Categoria = cat.Name,
                    Tipo = tl,
                    VociStessoTipo = voceByType.TryGetValue(tl, out var voci)
                        ? string.Join(", ", voci) : string.Empty,
                });
            }
        }
    }
}
