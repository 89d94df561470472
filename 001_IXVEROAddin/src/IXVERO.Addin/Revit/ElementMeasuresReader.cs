using IXVERO.Core.Computo;
using Autodesk.Revit.DB;
using Units = IXVERO.Core.Units;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Legge le grandezze di un elemento di Revit (lunghezza, altezza, larghezza, area,
/// volume, sviluppo, parametro a scelta) convertendole in unita' SI.
/// </summary>
public static class ElementMeasuresReader
{
    /// <summary>Legge le grandezze dell'elemento e del suo tipo. Se <paramref name="paramName"/>
    /// e' indicato, ne legge anche il valore.</summary>
    public static ElementMeasures Read(Document doc, Element el, string? paramName = null, int lato = 0, string? faseId = null)
    {
        // The type can be null. Every reader below takes that into account.
        var elemType = ElementDimensionReader.GetElementType(doc, el);

        var lengthFt = ElementDimensionReader.GetLengthFt(el, elemType);
        var heightFt = ElementDimensionReader.GetHeightFt(el, elemType);
        var widthFt = ElementDimensionReader.GetWidthFt(el, elemType);
        // Con lato 2 l'area e' quella delle facce reali del locale nella fase scelta;
        // altrimenti area della faccia laterale o, in mancanza, area nativa.
        double? areaFt2;
        // With lato 2, the room-face area comes in square metres and is divided by the ft² to m²
        // factor, then converted back below. For example, 10 m² gives about 107.64 ft², which
        // returns to 10 m².
        if (lato == 2
            && ElementDimensionReader.GetRoomFaces(doc, el, PhaseHelper.ResolveOrLast(doc, faseId)) is { } rf)
            areaFt2 = RoomFaceMeasure.Real(rf.Rooms) / Units.SquareFeetToSquareMeters(1d);
        else
            areaFt2 = ElementDimensionReader.GetSideFaceAreaFt2(el) ?? ElementDimensionReader.GetNativeAreaFt2(el);

        // I valori geometrici sono in unita' interne (piedi): convertiamo a SI.
        return new ElementMeasures
        {
            LengthM = lengthFt is { } l ? Units.FeetToMeters(l) : null,
            HeightM = heightFt is { } h ? Units.FeetToMeters(h) : null,
            WidthM = widthFt is { } w ? Units.FeetToMeters(w) : null,
            AreaM2 = areaFt2 is { } a ? Units.SquareFeetToSquareMeters(a) : null,
            VolumeM3 = GetVolumeM3(el, elemType),
            SviluppoM = GetNamedLengthM(el, elemType, "Sviluppo", "Perimetro", "Perimeter"),
            // Parametro qualsiasi per nome (non necessariamente geometrico).
            ParamValue = string.IsNullOrEmpty(paramName) ? null : GetParameterValue(el, elemType, paramName)
        };
    }

    /// <summary>Parametri numerici dell'elemento e del suo tipo, per il selettore "Disponibili".</summary>
    public static List<string> NumericParameterNames(Document doc, Element el)
    {
        var names = new HashSet<string>();
        // The instance is read first, then the type. The set merges names found on both.
        foreach (var host in new[] { (Element?)el, ElementDimensionReader.GetElementType(doc, el) })
        {
            if (host is null) continue;
            foreach (Parameter p in host.Parameters)
            {
                try
                {
                    if ((p.StorageType is StorageType.Double or StorageType.Integer)
                        && p.HasValue
                        && !p.Definition.Name.StartsWith("EP_"))   // parametri di collegamento, non dati geometrici
                        names.Add(p.Definition.Name);
                }
                catch { /* parametro non leggibile */ }
            }
        }
        // Names are sorted for display, ignoring case under the current culture.
        return names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Volume reale dell'elemento: parametro di sistema Volume se c'e', altrimenti somma
    /// dei volumi dei solidi, in metri cubi; null se e' un elemento 2D/lineare o non ricavabile.</summary>
    private static double? GetVolumeM3(Element el, Element? elemType)
    {
        // A Volume on the instance wins over one on the type. The built-in lookup can throw, and
        // it is then replaced by a lookup by name.
        foreach (var host in new[] { el, elemType })
        {
            if (host is null) continue;
            Parameter? p = null;
            try { p = host.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED); } catch { }
            p ??= host.LookupParameter("Volume");
            if (p is not null && p.HasValue && p.StorageType == StorageType.Double)
                return Units.CubicFeetToCubicMeters(p.AsDouble());
        }
        try
        {
            var total = 0d;
            var opts = new Autodesk.Revit.DB.Options { DetailLevel = ViewDetailLevel.Fine };
            // Geometry is read at Fine detail. A null geometry or any error gives null.
            foreach (var go in el.get_Geometry(opts))
                total += SolidVolume(go);
            // A total of zero, as for lines or 2D elements, gives null rather than 0.
            return total > 0 ? Units.CubicFeetToCubicMeters(total) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Solids with zero volume are ignored. Instances are walked through their transformed
    /// geometry, recursively.
    /// </summary>
    private static double SolidVolume(GeometryObject go) => go switch
    {
        Solid s when s.Volume > 0 => s.Volume,
        GeometryInstance gi => gi.GetInstanceGeometry().Sum(SolidVolume),
        _ => 0d
    };

    /// <summary>Primo parametro di lunghezza presente fra quelli elencati (istanza, poi tipo), in metri.</summary>
    private static double? GetNamedLengthM(Element el, Element? elemType, params string[] names)
    {
        // The first match wins: instance before type, then the names in the order given. Only
        // Double values are taken, and they are read as feet.
        foreach (var host in new[] { el, elemType })
        {
            if (host is null) continue;
            foreach (var name in names)
            {
                var p = host.LookupParameter(name);
                if (p is not null && p.HasValue && p.StorageType == StorageType.Double)
                    return Units.FeetToMeters(p.AsDouble());
            }
        }
        return null;
    }

    /// <summary>Valore di un parametro per nome (istanza poi tipo). Integer: valore grezzo;
    /// Double: convertito in SI se la specifica del parametro e' mappata, altrimenti valore grezzo.
    /// Per String/ElementId ritorna null.</summary>
    private static double? GetParameterValue(Element el, Element? elemType, string name)
    {
        // The instance is checked before the type. A null type is skipped through ?. and never
        // throws.
        foreach (var host in new[] { el, elemType })
        {
            var p = host?.LookupParameter(name);
            if (p is null || !p.HasValue) continue;
            // Integer values are returned as they are, whatever they mean.
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            if (p.StorageType == StorageType.Double)
            {
                var raw = p.AsDouble();
                // Per parametri con specifica mappata: converti in SI via
                // GetDataType() -> SI -> UnitUtils.ConvertFromInternalUnits.
                try
                {
                    var siUnit = SiUnitFor(p.Definition.GetDataType());
                    // An unmapped spec returns the raw value in Revit internal units, not SI. So a
                    // spec left off the list below is not converted.
                    return siUnit is null ? raw : UnitUtils.ConvertFromInternalUnits(raw, siUnit);
                }
                catch
                {
                    return raw;
                }
            }
            // String/ElementId: nessuna conversione numerica sensata
        }
        return null;
    }

    /// <summary>Mappatura deterministica SpecTypeId -> UnitTypeId SI corrispondente.
    /// Spec non mappate ritornano <c>null</c> e il chiamante
    /// (<see cref="GetParameterValue"/>) usa in quel caso il valore grezzo.</summary>
    private static ForgeTypeId? SiUnitFor(ForgeTypeId spec)
    {
        // Adding a spec here changes the value ParamValue returns for every parameter of that
        // spec.
        if (spec == SpecTypeId.Length) return UnitTypeId.Meters;
        if (spec == SpecTypeId.Area) return UnitTypeId.SquareMeters;
        if (spec == SpecTypeId.Volume) return UnitTypeId.CubicMeters;
        if (spec == SpecTypeId.Mass) return UnitTypeId.Kilograms;
        if (spec == SpecTypeId.MassPerUnitLength) return UnitTypeId.KilogramsPerMeter;
        if (spec == SpecTypeId.MassPerUnitArea) return UnitTypeId.KilogramsPerSquareMeter;
        if (spec == SpecTypeId.MassDensity) return UnitTypeId.KilogramsPerCubicMeter;
        return null;
    }
}
