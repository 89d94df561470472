using IXVERO.Addin.Revit;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Core.Computo;
using Autodesk.Revit.DB;

namespace IXVERO.Addin.Reporting;

/// <summary>Un'assegnazione del computo con l'elemento del modello a cui appartiene.</summary>
public record ElementAssignment(Element Element, AssignmentInput Assignment);

public static partial class ComputoExportDataCollector
{
    /// <summary>
    /// Una riga per elemento e voce: riferimento "RVT #id", scomposizione della misura, detrazioni
    /// secondo l'U.M., percentuali SAL, variante e nota. La quantità fissa e la regola di quantità
    /// (della voce o, in mancanza, quella storica del codice) prevalgono sulla misura dell'elemento.
    /// </summary>
    public static List<ElementAssignment> CollectAssignmentsWithElements(Document doc)
    {
        var result = new List<ElementAssignment>();
        // If no voce schema exists in the session, no element can have voci, so the element scan
        // is skipped.
        if (!VoceEpSchemaStorage.AnySchemaExists())
            return result;
        // The quantity rules are read once and shared by every element and voce.
        var rules = RegoleQuantitaStorage.Read(doc);
        foreach (var el in ModelElements.WithProjectInfo(doc))
        {
            var voci = VoceEpSchemaStorage.ReadVoci(el);
            if (voci.Count == 0)
                continue;
            // The dimensions are read once per element and shared by all its voci.
            var type = ElementDimensionReader.GetElementType(doc, el);
            double? lengthFt = ElementDimensionReader.GetLengthFt(el, type);
            double? widthFt = ElementDimensionReader.GetWidthFt(el, type);
            double? heightFt = ElementDimensionReader.GetHeightFt(el, type);
            double? nativeAreaFt2 = ElementDimensionReader.GetNativeAreaFt2(el);
            double? nativeVolumeFt3 = ElementDimensionReader.GetNativeVolumeFt3(el);
            // VoceMeasure.Lines receives the options of all voci plus the current index, so the
            // measure of one voce can depend on the others on the same element.
            var measureOptions = voci.Select(VoceMeasureOptions.From).ToList();
            string reference = $"RVT #{el.Id.Value} - {el.Category?.Name ?? "N/A"} - {el.Name ?? string.Empty}";

            for (int i = 0; i < voci.Count; i++)
            {
                var v = voci[i];
                string note = ElementDimensionReader.RenderMisurazioneParams(doc, el, v.MisurazioneParams);
                QuantityBreakdown breakdown;
                bool complete;
                var deductions = new List<WindowDeduction>();
                // The order of precedence is fixed quantity, then quantity rule, then element
                // measure. A fixed quantity becomes 1 × fissa and is always complete.
                if (v.QuantitaFissa is double fissa)
                {
                    (breakdown, complete) = (new QuantityBreakdown { ParUg = 1.0, Lung = fissa }, true);
                }
                else if (QuantityRuleResolver.TryResolve(doc, el, v.RegolaQuantita, v.Codice, v.Um, rules, out var q, out var regola, v.Lato, v.FaseId))
                {
                    (breakdown, complete) = (new QuantityBreakdown { ParUg = 1.0, Lung = q }, q.HasValue);
                    note = string.IsNullOrEmpty(note) ? regola : note + " - " + regola;
                }
                else
                {
                    var lines = VoceMeasure.Lines(doc, el, v.Um, measureOptions, i, widthFt);
                    (breakdown, complete) = QuantityBreakdownCalculator.Compute(v.Um,
                        lines.OnlyReveals ? 0 : lengthFt, widthFt, lines.OnlyReveals ? 0 : heightFt,
                        lines.FaceAreaFt2 ?? nativeAreaFt2, nativeVolumeFt3);
                    // Deductions are kept only for area or volume units. Fixed-quantity and rule
                    // rows, and rows with any other unit, get an empty list.
                    if (IsAreaUm(v.Um)) deductions = lines.AreaLines;
                    else if (IsVolumeUm(v.Um)) deductions = lines.VolumeLines;
                }

                result.Add(new ElementAssignment(el, new AssignmentInput
                {
                    Codice = v.Codice, Descrizione = v.Descrizione, Um = v.Um, Prezzo = v.Prezzo,
                    Categoria = v.Categoria, CategoriaFissa = v.CategoriaFissa, ElementRef = reference,
                    Breakdown = breakdown, Complete = complete, Deductions = deductions,
                    SalPercentuali = new List<double>(v.SalPercentuali), Variante = v.Variante, Note = note
                }));
            }
        }
        return result;
    }
}
