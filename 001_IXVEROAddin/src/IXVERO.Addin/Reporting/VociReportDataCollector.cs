/*
 * Builds per-element report rows with each voce's quantity and amount. Collect reads the stored
 * voci of every model element and asks Quantities for values aligned by index with those voci.
 * Quantities reads the element dimensions once, then for each voce uses a project quantity rule or
 * the measured dimensions.
 */
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Core;
using IXVERO.Core.Computo;
using IXVERO.Core.Reporting;
using Autodesk.Revit.DB;

namespace IXVERO.Addin.Reporting;

public static class VociReportDataCollector
{
    /// <summary>Elementi del modello con le loro voci, quantità e importi.</summary>
    public static List<ElementVociReportItem> Collect(Document doc)
    {
        var items = new List<ElementVociReportItem>();
        // Without a schema no voci can be stored, so an empty list is returned.
        if (!VoceEpSchemaStorage.AnySchemaExists())
            return items;
        foreach (var el in ModelElements.WithProjectInfo(doc))
        {
            var voci = VoceEpSchemaStorage.ReadVoci(el);
            if (voci.Count == 0)
                continue;
            // Quantities returns one tuple per voce in the same order, so quantities[i] matches
            // voce i below.
            var quantities = Quantities(doc, el, voci);
            var entries = voci.Select((v, i) => new VoceReportEntry
            {
                Codice = v.Codice, Descrizione = v.Descrizione, Um = v.Um, Prezzo = v.Prezzo,
                Supercategoria = v.Supercategoria, Categoria = v.Categoria, Sottocategoria = v.Sottocategoria,
                CategoriaFissa = v.CategoriaFissa,
                MisurazioneNota = ElementDimensionReader.RenderMisurazioneParams(doc, el, v.MisurazioneParams),
                Variante = v.Variante, Quantita = quantities[i].Quantita, Importo = quantities[i].Importo
            }).ToList();
            items.Add(new ElementVociReportItem
            {
                ElementId = (int)el.Id.Value, Categoria = el.Category?.Name ?? "N/A",
                Nome = el.Name ?? string.Empty, Voci = entries
            });
        }
        return items;
    }

    /// <summary>Quantità e importo di ogni voce dell'elemento (allineati alle righe): regola di quantità del progetto o misura dell'elemento, per il prezzo della riga.</summary>
    public static List<(double? Quantita, double Importo)> Quantities(Document doc, Element el, IReadOnlyList<VoceAssignmentRecord> voci)
    {
        var type = ElementDimensionReader.GetElementType(doc, el);
        double? lengthFt = ElementDimensionReader.GetLengthFt(el, type);
        double? widthFt = ElementDimensionReader.GetWidthFt(el, type);
        double? heightFt = ElementDimensionReader.GetHeightFt(el, type);
        double? nativeAreaFt2 = ElementDimensionReader.GetNativeAreaFt2(el);
        double? nativeVolumeFt3 = ElementDimensionReader.GetNativeVolumeFt3(el);
        // Options for every voce are built up front because VoceMeasure.Lines checks earlier rows
        // to decide which row adds the reveals.
        var measureOptions = voci.Select(VoceMeasureOptions.From).ToList();
        var rules = RegoleQuantitaStorage.Read(doc);
        // La regola di quantita' vale solo se la riga non ha una quantita' fissa; altrimenti si usa la misura dell'elemento.
        return voci.Select((v, index) =>
        {
            var lines = VoceMeasure.Lines(doc, el, v.Um, measureOptions, index, widthFt);
            // In «Solo reveals» mode, length and height are passed as 0, so the wall surface drops
            // out and only the reveal lines count. A face area from the room faces or the wall
            // face takes precedence over the native area.
            double? qta = v.QuantitaFissa is null && QuantityRuleResolver.TryResolve(doc, el, v.RegolaQuantita, v.Codice, v.Um, rules, out var r, out _, v.Lato, v.FaseId)
                ? r
                : ElementQuantityCalculator.Compute(v.Um,
                    lines.OnlyReveals ? 0 : lengthFt,
                    widthFt,
                    lines.OnlyReveals ? 0 : heightFt,
                    lines.AreaLines, lines.VolumeLines, lines.FaceAreaFt2 ?? nativeAreaFt2, v.QuantitaFissa, nativeVolumeFt3);
            // A null quantity counts as zero in the amount; for example, 2.5 mq at 12.30 gives
            // 30.75 before ToCents.
            return (Quantita: qta, Importo: Rounding.ToCents((qta ?? 0) * v.Prezzo));
        }).ToList();
    }
}
