// Stand-in di Revit (stubs/): geometria come semplici dati che i test costruiscono. Non l'API reale.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Punto/vettore 3D (piedi).</summary>
public class XYZ
{
    public XYZ(double x, double y, double z) { (X, Y, Z) = (x, y, z); }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public override string ToString() => $"({X}, {Y}, {Z})";

    internal double Dot(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    internal XYZ Cross(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    internal XYZ Scale(double f) => new(X * f, Y * f, Z * f);
    internal XYZ Unit() => Scale(1 / Math.Sqrt(Dot(this)));
}

public class UV
{
    public UV(double u, double v) { (U, V) = (u, v); }
    public double U { get; }
    public double V { get; }
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = new(0, 0, 0);
    public XYZ Max { get; set; } = new(0, 0, 0);
}

public class Outline
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint) { (MinimumPoint, MaximumPoint) = (minimumPoint, maximumPoint); }
    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }

    internal bool Intersects(XYZ min, XYZ max) => min.X <= MaximumPoint.X && max.X >= MinimumPoint.X
        && min.Y <= MaximumPoint.Y && max.Y >= MinimumPoint.Y && min.Z <= MaximumPoint.Z && max.Z >= MinimumPoint.Z;
}

public abstract class Location
{
    private protected Location() { }
}

public class LocationCurve : Location
{
    public LocationCurve(Curve curve) { Curve = curve; }
    public Curve Curve { get; set; }
}

public class LocationPoint : Location
{
    public LocationPoint(XYZ point) { Point = point; }
    public XYZ Point { get; set; }
}

public abstract class GeometryObject
{
    private protected GeometryObject() { }
}

/// <summary>Curva: nello stand-in un segmento fra due punti.</summary>
public class Curve : GeometryObject
{
    private readonly XYZ _start, _end;
    /// <summary>
    /// Unlike Revit, where Curve is abstract and a straight curve comes from Line.CreateBound, this
    /// stub lets a Curve be built directly from two points. Length is the straight distance between
    /// them, for example 5 for (0,0,0) to (3,4,0).
    /// </summary>
    public Curve(XYZ start, XYZ end) { (_start, _end) = (start, end); }
    /// <summary>Lunghezza in piedi.</summary>
    public double Length => Math.Sqrt((_end - _start).Dot(_end - _start));
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;
    public GeometryElement(params GeometryObject[] objects) { _objects = objects.ToList(); }
    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _geometry;
    public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
    public GeometryElement GetInstanceGeometry() => _geometry;
}

/// <summary>Solido: volume (ft³) e facce.</summary>
public class Solid : GeometryObject
{
    public Solid(double volume, params Face[] faces) { (Volume, Faces) = (volume, new FaceArray(faces)); }
    public double Volume { get; }
    public FaceArray Faces { get; }
}

public class FaceArray : IEnumerable
{
    private readonly List<Face> _items;
    internal FaceArray(IEnumerable<Face> faces) { _items = faces.ToList(); }
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

/// <summary>Faccia: rettangolo piano (origine, direzioni U e V, larghezza e altezza in piedi) oppure
/// sola area (allora <see cref="Project"/> da' null e <see cref="IsInside"/> falso).</summary>
public class Face : GeometryObject
{
    private readonly XYZ _origin, _u, _v;
    private readonly double _width, _height;

    public Face(double area) { Area = area; }

    public Face(XYZ origin, XYZ uDirection, XYZ vDirection, double width, double height)
    {
        (_origin, _u, _v, _width, _height) = (origin, uDirection.Unit(), vDirection.Unit(), width, height);
        Area = width * height;
    }

    /// <summary>Area in piedi quadrati.</summary>
    public double Area { get; }

    /// <summary>Proiezione sul piano della faccia, anche fuori dal rettangolo (si verifica con IsInside).</summary>
    public IntersectionResult Project(XYZ point)
    {
        // Revit returns null when the nearest point lies outside the face. This stub returns the
        // plane projection for any point of a rectangular face, so callers must check IsInside
        // themselves. It returns null only for a face built from its area alone.
        if (_origin is null) return null;
        var d = point - _origin;
        var (u, v) = (d.Dot(_u), d.Dot(_v));
        return new IntersectionResult(new UV(u, v), Math.Abs(d.Dot(_u.Cross(_v).Unit())), _origin + _u.Scale(u) + _v.Scale(v));
    }

    public bool IsInside(UV point) => _origin is not null
        && point.U >= -1e-9 && point.U <= _width + 1e-9 && point.V >= -1e-9 && point.V <= _height + 1e-9;
}

public class IntersectionResult
{
    internal IntersectionResult(UV uvPoint, double distance, XYZ xyzPoint) { (UVPoint, Distance, XYZPoint) = (uvPoint, distance, xyzPoint); }
    public UV UVPoint { get; }
    public double Distance { get; }
    public XYZ XYZPoint { get; }
}

public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

/// <summary>Opzioni di estrazione della geometria (ignorate dallo stand-in).</summary>
public class Options
{
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
}

/// <summary>Riferimento opaco a un oggetto geometrico di un elemento.</summary>
public class Reference
{
    internal Reference(Element element, GeometryObject geometryObject) { (Element, GeometryObject) = (element, geometryObject); }
    internal Element Element { get; }
    internal GeometryObject GeometryObject { get; }
}

public enum ShellLayerType { Exterior = 0, Interior = 1 }

public static class HostObjectUtils
{
    /// <summary>Nessuna faccia laterale nello stand-in: elenco vuoto.</summary>
    public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) => new List<Reference>();
}

/// <summary>Id di un elemento del documento o di un modello collegato.</summary>
public class LinkElementId
{
    public LinkElementId(ElementId hostElementId) : this(hostElementId, ElementId.InvalidElementId, ElementId.InvalidElementId) { }
    public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId) : this(ElementId.InvalidElementId, linkInstanceId, linkedElementId) { }
    private LinkElementId(ElementId host, ElementId link, ElementId linked) { (HostElementId, LinkInstanceId, LinkedElementId) = (host, link, linked); }
    public ElementId HostElementId { get; }
    public ElementId LinkInstanceId { get; }
    public ElementId LinkedElementId { get; }
}

public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }

public class SpatialElementBoundaryOptions
{
    public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
}

/// <summary>Restituisce <see cref="SpatialElement.GeometryResults"/>; ArgumentException se non impostato.</summary>
public class SpatialElementGeometryCalculator
{
    /// <summary>
    /// The document and the boundary options are ignored. Revit computes the room geometry from the
    /// boundary location chosen in the options, but this stub always hands back the results preset
    /// on the room.
    /// </summary>
    public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options) { }

    public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement) => spatialElement.GeometryResults
        ?? throw new Exceptions.ArgumentException($"Locale {spatialElement.Id} non delimitato: geometria non calcolabile.");
}

/// <summary>Solido di un locale; nessuna sottofaccia di contorno nello stand-in.</summary>
public class SpatialElementGeometryResults
{
    private readonly Solid _geometry;

    public SpatialElementGeometryResults(Solid geometry) { _geometry = geometry; }
    public Solid GetGeometry() => _geometry;

    public IList<SpatialElementBoundarySubface> GetBoundaryFaceInfo(Face face) => new List<SpatialElementBoundarySubface>();
}

/// <summary>Parte di contorno di un locale: l'elemento delimitante e la sua faccia (hook: costruibile).</summary>
public class SpatialElementBoundarySubface
{
    private readonly Face _subface;
    public SpatialElementBoundarySubface(LinkElementId spatialBoundaryElement, Face subface) { (SpatialBoundaryElement, _subface) = (spatialBoundaryElement, subface); }
    public LinkElementId SpatialBoundaryElement { get; }
    public Face GetSubface() => _subface;
}
