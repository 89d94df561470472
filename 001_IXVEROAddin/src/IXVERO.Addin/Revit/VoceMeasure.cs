using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;
using Units = IXVERO.Core.Units;

namespace IXVERO.Addin.Revit;

/// <summary>Tutto ciò che serve per calcolare la misura di una voce (dalle impostazioni della riga).</summary>
public class VoceMeasureOptions
{
    public string Codice { get; set; } = string.Empty;
    public string FaseId { get; set; } = string.Empty;     // UniqueId della fase Revit
    public int Variante { get; set; }
    public double TelaioM { get; set; } = 0.05;
    public bool Davanzale { get; set; } = true;
    public bool DetraiAperture { get; set; } = true;       // sui fori ospitati (mq/mc)
    public int SpalletteMode { get; set; }                 // 0 no · 1 sì · 2 solo reveals
    public int Lato { get; set; }                          // 2 = misura dalle facce dei locali

    public static VoceMeasureOptions From(VoceEP v) => new()
    {
        Codice = v.Codice, Variante = v.Variante, FaseId = v.FaseId ?? string.Empty,
        SpalletteMode = v.SpalletteMode, TelaioM = v.SpalletteTelaioM, Davanzale = v.SpalletteDavanzale,
        Lato = v.Lato, DetraiAperture = v.DetraiAperture
    };

    public static VoceMeasureOptions From(VoceAssignmentRecord v) => new()
    {
        Codice = v.Codice, Variante = v.Variante, FaseId = v.FaseId ?? string.Empty,
        SpalletteMode = v.SpalletteMode, TelaioM = v.SpalletteTelaioM, Davanzale = v.SpalletteDavanzale,
        Lato = v.Lato, DetraiAperture = v.DetraiAperture
    };
}

/// <summary>Le righe di misurazione di una voce applicata a un elemento (aperture detratte + reveals),
/// secondo le impostazioni della riga e la sua unità di misura.</summary>
public class VoceMeasureLines
{
    /// <summary>Vere in «Solo reveals»: le superfici della voce (facciate, estradossi dei varchi) vanno azzerate.</summary>
    public bool OnlyReveals { get; set; }
    public double? FaceAreaFt2 { get; set; }
    public List<WindowDeduction> AreaLines { get; } = new();
    public List<WindowDeduction> VolumeLines { get; } = new();
}

public static class VoceMeasure
{
    /// <summary>
    /// Righe di misura della voce <paramref name="all"/>[<paramref name="index"/>] su un elemento, in base all'<paramref name="um"/>:
    /// fori ospitati detratti nella fase della voce, volumi dei vani (mc), adeguamento alla geometria reale del muro
    /// e, se previsti, i reveals dei vani.
    /// </summary>
    public static VoceMeasureLines Lines(Document doc, Element el, string um, IReadOnlyList<VoceMeasureOptions> all, int index, double? widthFt)
    {
        var o = all[index];
        var result = new VoceMeasureLines();
        var phaseId = PhaseHelper.Resolve(doc, o.FaseId);                // la voce conta solo i fori di QUELLA fase
        bool area = IsAreaUm(um);
        result.OnlyReveals = area && o.SpalletteMode == 2;

        if (!result.OnlyReveals)
        {
            result.AreaLines.AddRange(ElementDimensionReader.GetHostedWindowDeductions(doc, el, phaseId));
            result.VolumeLines.AddRange(ElementDimensionReader.GetHostedOpeningVolumeDeductions(doc, el, widthFt, phaseId));
            AddRealMeasureAdjustment(doc, el, um, o, widthFt, result);
            if (!o.DetraiAperture)                  // aperture non detratte
            {
                result.AreaLines.RemoveAll(l => l.Kind == DeductionKind.Apertura);
                result.VolumeLines.RemoveAll(l => l.Kind == DeductionKind.Apertura);
            }
        }
        if (area && o.SpalletteMode != 0 && CarriesReveals(all, index))
            result.AreaLines.AddRange(ElementDimensionReader.GetHostedOpeningReveals(doc, el, widthFt, phaseId, o.TelaioM, o.Davanzale));
        return result;
    }

    /// <summary>
    /// Scostamento del valore di dominio dalla geometria REALE del muro in Revit (vani tagliati e giunzioni di facciata).
    /// </summary>
    private static void AddRealMeasureAdjustment(Document doc, Element el, string um, VoceMeasureOptions o, double? widthFt, VoceMeasureLines result)
    {
        if (el is not Wall)
            return;
        var type = ElementDimensionReader.GetElementType(doc, el);
        double? length = ElementDimensionReader.GetLengthFt(el, type);
        double? height = ElementDimensionReader.GetHeightFt(el, type);

        if (IsAreaUm(um) && o.Lato == 2)
        {
            AddRoomFacesAdjustment(doc, el, o.FaseId, length ?? widthFt, height, o.DetraiAperture, result);
            return;
        }
        if (IsAreaUm(um))
        {
            double? nativeFace = ElementDimensionReader.GetSideFaceAreaFt2(el);
            result.FaceAreaFt2 = nativeFace;
            double? horizFt = length ?? widthFt;
            if (nativeFace is null || horizFt is null || height is null)
                return;
            double nativeM2 = Units.FeetToMeters(horizFt.Value) * Units.FeetToMeters(height.Value);
            double delta = FaceAdjustment.Compute(nativeM2, result.AreaLines.Select(l => l.AreaM2),
                Units.SquareFeetToSquareMeters(nativeFace.Value));
            if (delta != 0)
                result.AreaLines.Add(new WindowDeduction { Label = "Adeguamento alla faccia reale del muro in Revit (vani tagliati e giunzioni)", AreaM2 = delta });
            return;
        }
        if (IsVolumeUm(um))
        {
            double? nativeVol = ElementDimensionReader.GetNativeVolumeFt3(el);
            if (nativeVol is null || length is null || widthFt is null || height is null)
                return;
            double nativeM3 = Units.FeetToMeters(length.Value) * Units.FeetToMeters(widthFt.Value) * Units.FeetToMeters(height.Value);
            double delta = FaceAdjustment.Compute(nativeM3, result.VolumeLines.Select(l => l.AreaM2),
                Units.CubicFeetToCubicMeters(nativeVol.Value));
            if (delta != 0)
                result.VolumeLines.Add(new WindowDeduction { Label = "Adeguamento al volume reale in Revit (vani tagliati e giunzioni)", AreaM2 = delta });
        }
    }

    /// <summary>
    /// <paramref name="detraiAperture"/> false: le aperture restano nella superficie delle facce dei locali.
    /// </summary>
    private static void AddRoomFacesAdjustment(Document doc, Element el, string? faseId, double? horizFt, double? heightFt, bool detraiAperture, VoceMeasureLines result)
    {
        var measure = ElementDimensionReader.GetRoomFaces(doc, el, PhaseHelper.ResolveOrLast(doc, faseId));
        if (measure is null)
            return;
        var (faces, volumesComputed, phaseName) = measure.Value;

        double netM2 = detraiAperture
            ? RoomFaceMeasure.Real(faces)                              // detratte le aperture
            : faces.Sum(f => f.FaceM2);                                // le aperture restano dentro facciata
        if (!detraiAperture)
            result.AreaLines.RemoveAll(l => l.Kind == DeductionKind.Apertura);
        result.FaceAreaFt2 = netM2 / Units.SquareFeetToSquareMeters(1);
        if (horizFt is null || heightFt is null)
            return;
        double nativeM2 = Units.FeetToMeters(horizFt.Value) * Units.FeetToMeters(heightFt.Value);
        double delta = FaceAdjustment.Compute(nativeM2, result.AreaLines.Select(l => l.AreaM2), netM2);
        if (delta != 0)
            result.AreaLines.Add(new WindowDeduction { Label = RoomFaceMeasure.Label(faces, volumesComputed, phaseName), AreaM2 = delta });
    }

    /// <summary>Se una voce con reveals compare piu' volte con stesso codice, variante e fase, i reveals li aggiunge solo la prima riga.</summary>
    public static bool CarriesReveals(IReadOnlyList<VoceMeasureOptions> all, int index)
    {
        var o = all[index];
        for (int i = 0; i < index; i++)
            if (all[i].SpalletteMode != 0 && all[i].Variante == o.Variante && string.Equals(all[i].Codice, o.Codice, System.StringComparison.Ordinal) && string.Equals(all[i].FaseId, o.FaseId, System.StringComparison.Ordinal))
                return false;
        return true;
    }

    private static bool IsAreaUm(string um) => (um ?? string.Empty).Trim().ToLowerInvariant() is "mq" or "m2" or "m²";
    private static bool IsVolumeUm(string um) => (um ?? string.Empty).Trim().ToLowerInvariant() is "mc" or "m3" or "m³";
}
