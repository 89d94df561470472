using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using IXVERO.Core;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Revit
{
    /// <summary>
    /// Reads length, cross-section, native area/volume and room-facing faces from a Revit
    /// element's own parameters and geometry, plus the deductions of the doors and windows it hosts.
    /// </summary>
    public static partial class ElementDimensionReader
    {
        /// <summary>
        /// A wall that answers a request for its length parameter while not listing that
        /// parameter among its own parameters; such a wall carries no length of its own.
        /// </summary>
        public static bool IsOpeningInfill(Element element)
        {
            // Only walls that resolve CURVE_ELEM_LENGTH through get_Parameter are candidates; an
            // element without it at all is not infill.
            if (!(element is Wall) || element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH) == null)
            {
                return false;
            }

            foreach (Parameter parameter in element.Parameters)
            {
                // Built-in parameter ids carry the enum's value, so this cast matches the length
                // parameter when the wall lists it as one of its own.
                if (parameter.Id.Value == (long)BuiltInParameter.CURVE_ELEM_LENGTH)
                {
                    return false;
                }
            }

            // Reached only when the length can be requested but is absent from the wall's own
            // list. GetLengthFt then reports no length and does not fall back to the location
            // curve.
            return true;
        }
        /// <summary>
        /// The element's own family type, where the readers fall back to type parameters.
        /// </summary>
        public static Element GetElementType(Document doc, Element element)
        {
            var typeId = element.GetTypeId();
            // Null when the element has no type; the readers then search the instance only.
            return typeId == ElementId.InvalidElementId ? null : doc.GetElement(typeId);
        }

        private static double? FindDimParam(Element element, Element elemType, IReadOnlyList<string> names, IReadOnlyList<BuiltInParameter> builtins)
        {
            // Instance before type, and within each, named parameters before built-ins. The first
            // double found wins, so an instance value hides the type value.
            foreach (var el in new[] { element, elemType })
            {
                if (el == null)
                {
                    continue;
                }

                foreach (var name in names)
                {
                    var parameter = el.LookupParameter(name);
                    // Only Double storage counts. A same-named text or integer parameter is passed
                    // over and the search continues.
                    if (parameter != null && parameter.HasValue && parameter.StorageType == StorageType.Double)
                    {
                        return parameter.AsDouble();
                    }
                }

                foreach (var builtin in builtins)
                {
                    Parameter parameter;

                    // A built-in that throws on this element is treated as absent.
                    try
                    {
                        parameter = el.get_Parameter(builtin);
                    }
                    catch
                    {
                        parameter = null;
                    }

                    if (parameter != null && parameter.HasValue && parameter.StorageType == StorageType.Double)
                    {
                        return parameter.AsDouble();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The element's length, in internal (foot) units.
        /// Read from its length parameters or, failing that, from the location curve.
        /// Elements matched by <see cref="IsOpeningInfill"/> carry no length at all.
        /// </summary>
        public static double? GetLengthFt(Element element, Element elemType)
        {
            if (IsOpeningInfill(element))
            {
                return null;
            }

            // The Italian name is tried before the English one, and the built-in only after both
            // names fail on the instance.
            var length = FindDimParam(element, elemType, new[] { "Lunghezza", "Length" }, new[] { BuiltInParameter.CURVE_ELEM_LENGTH });
            // The location curve is used only when no parameter gave a value; both are in feet.
            if (length == null && element.Location is LocationCurve curve && curve.Curve != null)
            {
                length = curve.Curve.Length;
            }

            return length;
        }

        /// <summary>
        /// The element's width, in internal (foot) units.
        /// Read from the Larghezza/Width parameters or the family width parameter;
        /// walls fall back to Wall.Width as a last resort.
        /// </summary>
        public static double? GetWidthFt(Element element, Element elemType)
        {
            var width = FindDimParam(element, elemType, new[] { "Larghezza", "Width" }, new[] { BuiltInParameter.GENERIC_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM });
            if (width == null)
            {
                try
                {
                    // Reached only when no parameter gave a width.
                    if (element is Wall wallElem)
                    {
                        width = wallElem.Width;
                    }
                }
                catch
                {
                    // Wall.Width is a last-resort fallback; a host that does not expose it leaves the width unknown.
                }
            }

            return width;
        }

        /// <summary>
        /// The element's own geometric Area property, in square feet — the instance
        /// HOST_AREA_COMPUTED or a member's "Area"/"Superficie". Returns null when Revit
        /// doesn't carry it.
        /// </summary>
        public static double? GetNativeAreaFt2(Element element)
        {
            try
            {
                var hostArea = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                // A zero area is returned as is, unlike the volume reader, which treats zero as
                // absent.
                if (hostArea != null && hostArea.HasValue && hostArea.StorageType == StorageType.Double)
                {
                    return hostArea.AsDouble();
                }
            }
            catch
            {
            }

            // When the built-in is missing or throws, the named parameters are tried, "Area"
            // before "Superficie".
            var areaParam = element.LookupParameter("Area") ?? element.LookupParameter("Superficie");
            if (areaParam != null && areaParam.HasValue && areaParam.StorageType == StorageType.Double)
            {
                return areaParam.AsDouble();
            }

            return null;
        }

        /// <summary>
        /// The element's own geometric Volume property, in cubic feet (HOST_VOLUME_COMPUTED).
        /// </summary>
        public static double? GetNativeVolumeFt3(Element element)
        {
            try
            {
                var volumeParam = element.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                // A zero volume is reported as null, so callers cannot tell it from a missing
                // value.
                if (volumeParam != null && volumeParam.HasValue && volumeParam.StorageType == StorageType.Double && volumeParam.AsDouble() > 0d)
                {
                    return volumeParam.AsDouble();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A wall's single exterior side face area, in square feet, rather than its full
        /// computed area (BuiltInParameter.HOST_AREA_COMPUTED).
        /// </summary>
        public static double? GetSideFaceAreaFt2(Element element)
        {
            if (!(element is Wall wall))
            {
                return null;
            }

            try
            {
                double area = 0d;
                var anyFace = false;

                // A wall whose exterior side is split into several faces sums them all.
                foreach (var reference in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior))
                {
                    if (wall.GetGeometryObjectFromReference(reference) is Face face)
                    {
                        area += face.Area;
                        anyFace = true;
                    }
                }

                // Null rather than zero when no reference resolves to a face; any exception also
                // gives null.
                return anyFace ? area : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The rooms a wall bounds, found near the wall's bounding box and in the given phase.
        /// For each room, the area of its boundary faces against the wall, the room label and the
        /// areas of the doors and windows hosted on the wall whose mid-height point projects onto
        /// those faces (each opening counted once per room). Returns null for an element that is
        /// not a wall or has no bounding box; the flag is whether the project computes room volumes.
        /// </summary>
        public static (List<RoomFace> Rooms, bool ComputeRoomVolumes, string PhaseName)? GetRoomFaces(Document doc, Element element, ElementId phaseId)
        {
            if (!(element is Wall wall) || wall.get_BoundingBox(null) is not BoundingBoxXYZ bbox)
            {
                return null;
            }

            // One foot (internal units) of slack on every side, so rooms whose finish boundary
            // lies just outside the wall's box are still collected.
            var margin = new XYZ(1, 1, 1);
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bbox.Min - margin, bbox.Max + margin)))
                .OfType<SpatialElement>()
                .Where(r => r.Area > 0 && phaseId.Equals(r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId()))
                .OrderBy(r => r.Number, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Doors and windows hosted on this wall in its phase: a point at their mid-height
            // and their own Width × Height, in square metres.
            var openings = new List<(XYZ Point, double SquareMeters)>();
            foreach (var id in wall.GetDependentElements(HostedOpeningFilter))
            {
                if (!(doc.GetElement(id) is FamilyInstance opening))
                {
                    continue;
                }

                if (!(opening.Location is LocationPoint location) || !PhaseHelper.IsPresent(doc, opening, phaseId))
                {
                    continue;
                }

                var type = GetElementType(doc, opening);
                var width = GetWidthFt(opening, type);
                var height = GetHeightFt(opening, type);
                if (width != null && height != null)
                {
                    // For example, a height of 7 ft puts the point 3.5 ft above the location
                    // point, and 3 ft × 7 ft = 21 ft² becomes about 1.95 m².
                    openings.Add((location.Point + new XYZ(0, 0, height.Value / 2.0), Units.SquareFeetToSquareMeters(width.Value * height.Value)));
                }
            }

            var faces = new List<RoomFace>();
            // Finish boundaries give the wall faces as seen from inside the room rather than at
            // the wall core.
            var calculator = new SpatialElementGeometryCalculator(doc, new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            });

            foreach (var room in rooms)
            {
                SpatialElementGeometryResults results;
                try
                {
                    results = calculator.CalculateSpatialElementGeometry(room);
                }
                catch
                {
                    // A room whose geometry cannot be calculated is left out instead of aborting
                    // the whole wall.
                    continue;
                }

                double faceAreaFt2 = 0.0;
                // Indices into openings, reset for every room. An opening whose point falls on two
                // subfaces of one room is deducted once, yet it still counts again for the room on
                // the wall's other side.
                var countedOpenings = new HashSet<int>();
                var roomFace = new RoomFace { Locale = RoomLabel(room) };

                foreach (Face face in results.GetGeometry().Faces)
                {
                    foreach (var subface in results.GetBoundaryFaceInfo(face))
                    {
                        var boundary = subface.SpatialBoundaryElement;
                        // Subfaces bounded by linked-model elements are skipped even when the host
                        // id matches, because such ids refer to the linked document. Other hosts'
                        // faces are skipped too.
                        if (boundary.LinkInstanceId != ElementId.InvalidElementId || !boundary.HostElementId.Equals(wall.Id))
                        {
                            continue;
                        }

                        var wallFace = subface.GetSubface();
                        if (wallFace == null)
                        {
                            continue;
                        }

                        faceAreaFt2 += wallFace.Area;

                        // An opening belongs to this face when its point projects inside it
                        // within the wall thickness plus a 0.5-ft slack.
                        for (int index = 0; index < openings.Count; index++)
                        {
                            if (countedOpenings.Contains(index))
                            {
                                continue;
                            }

                            var projection = wallFace.Project(openings[index].Point);
                            // The point must project onto the face within wall.Width + 0.5 ft,
                            // e.g. 1.5 ft for a 1-ft wall, because the point lies inside the wall
                            // body while the face is a finish face. IsInside keeps openings
                            // elsewhere on the wall out of this face.
                            if (projection != null && projection.Distance <= wall.Width + 0.5 && wallFace.IsInside(projection.UVPoint))
                            {
                                countedOpenings.Add(index);
                                roomFace.OpeningsM2.Add(openings[index].SquareMeters);
                            }
                        }
                    }
                }

                // A room that touches the wall with no face area yields no entry, so every
                // returned RoomFace has FaceM2 > 0.
                if (faceAreaFt2 > 0.0)
                {
                    roomFace.FaceM2 = Units.SquareFeetToSquareMeters(faceAreaFt2);
                    faces.Add(roomFace);
                }
            }

            // The phase name is empty when phaseId does not resolve to an element.
            return (faces, AreaVolumeSettings.GetAreaVolumeSettings(doc).ComputeVolumes, doc.GetElement(phaseId)?.Name ?? string.Empty);
        }

        /// <summary>
        /// The room's label: its number, followed by its name when it has one.
        /// </summary>
        private static string RoomLabel(SpatialElement room)
        {
            var name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
            return string.IsNullOrWhiteSpace(name) ? room.Number : $"{room.Number} {name}";
        }

        /// <summary>
        /// The square-foot sum of the doors' and windows' own Width × Height hosted on a wall.
        /// </summary>
        public static double GetHostedWindowAreaFt2(Document doc, Element element)
        {
            if (!(element is Wall))
            {
                return 0.0;
            }

            double area = 0.0;
            // No phase filter applies here, so every hosted door and window counts. An opening
            // missing its width or height adds nothing.
            foreach (var id in element.GetDependentElements(HostedOpeningFilter))
            {
                var opening = doc.GetElement(id);
                if (opening == null)
                {
                    continue;
                }

                var type = GetElementType(doc, opening);
                var width = GetWidthFt(opening, type);
                var height = GetHeightFt(opening, type);
                if (width != null && height != null)
                {
                    area += width.Value * height.Value;
                }
            }

            return area;
        }

        /// <summary>Italian label for a hosted opening fixture — "porta" for Doors, otherwise "finestra".</summary>
        private static string OpeningKindLabel(Element opening)
        {
            // Anything outside the Doors category is labelled a window; HostedOpeningFilter yields
            // only doors and windows.
            return opening.Category?.Id.Value == (long)BuiltInCategory.OST_Doors ? "porta" : "finestra";
        }

        /// <summary>
        /// The same window/door contributions, one <see cref="WindowDeduction"/> each, with the Revit
        /// type name and the opening's own dimensions in the label, so each deduction is traceable.
        /// </summary>
        public static List<WindowDeduction> GetHostedWindowDeductions(Document doc, Element element, ElementId phaseId = null)
        {
            var result = new List<WindowDeduction>();
            if (!(element is Wall))
            {
                return result;
            }

            foreach (var id in element.GetDependentElements(HostedOpeningFilter))
            {
                var opening = doc.GetElement(id);
                if (opening == null)
                {
                    continue;
                }

                // Openings from another phase (e.g. demolition) are excluded.
                if (phaseId != null && !PhaseHelper.IsPresent(doc, opening, phaseId))
                {
                    continue;
                }

                var type = GetElementType(doc, opening);
                var width = GetWidthFt(opening, type);
                var height = GetHeightFt(opening, type);
                if (width == null || height == null)
                {
                    continue;
                }

                string familyType = null;
                if (type != null)
                {
                    try
                    {
                        familyType = type.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                    }
                    catch
                    {
                        familyType = null;
                    }
                }

                // Without a type name, the instance name is used, or an empty string when that is
                // null too.
                if (string.IsNullOrEmpty(familyType))
                {
                    familyType = opening.Name ?? string.Empty;
                }

                // Dimensions are rounded to two decimals for display only, while AreaM2 uses
                // unrounded values. For example, 3 ft shows as 0.91 m.
                string label = $"A detrarre: {OpeningKindLabel(opening)} RVT #{opening.Id.Value} - {familyType} "
                             + $"({Math.Round(Units.FeetToMeters(width.Value), 2)}x{Math.Round(Units.FeetToMeters(height.Value), 2)} m)";

                result.Add(new WindowDeduction
                {
                    Label = label,
                    AreaM2 = Units.SquareFeetToSquareMeters(width.Value * height.Value),
                    Kind = DeductionKind.Apertura
                });
            }

            return result;
        }

        /// <summary>
        /// The opening-volume subtraction from the hosted fixtures' own dimensions (width × height ×
        /// the wall's own thickness).
        /// </summary>
        public static double GetHostedOpeningVolumeFt3(Document doc, Element element, double? wallThicknessFt)
        {
            // Without a thickness no volume can be formed, so zero is returned.
            if (!(element is Wall) || wallThicknessFt == null)
            {
                return 0.0;
            }

            double volume = 0.0;
            foreach (var id in element.GetDependentElements(HostedOpeningFilter))
            {
                var opening = doc.GetElement(id);
                if (opening == null)
                {
                    continue;
                }

                var type = GetElementType(doc, opening);
                var width = GetWidthFt(opening, type);
                var height = GetHeightFt(opening, type);
                if (width != null && height != null)
                {
                    // The thickness is the one passed in, applied to every opening alike.
                    volume += width.Value * height.Value * wallThicknessFt.Value;
                }
            }

            return volume;
        }

        /// <summary>
        /// The same opening volume per fixture, one <see cref="WindowDeduction"/> each — width × height ×
        /// the wall's own thickness, own dimensions in the label.
        /// </summary>
        public static List<WindowDeduction> GetHostedOpeningVolumeDeductions(Document doc, Element element, double? wallThicknessFt, ElementId phaseId = null)
        {
            var result = new List<WindowDeduction>();
            if (!(element is Wall) || wallThicknessFt == null)
            {
                return result;
            }

            foreach (var id in element.GetDependentElements(HostedOpeningFilter))
            {
                var opening = doc.GetElement(id);
                if (opening == null)
                {
                    continue;
                }

                // Openings from another phase (e.g. demolition) are excluded.
                if (phaseId != null && !PhaseHelper.IsPresent(doc, opening, phaseId))
                {
                    continue;
                }

                var type = GetElementType(doc, opening);
                var width = GetWidthFt(opening, type);
                var height = GetHeightFt(opening, type);
                if (width == null || height == null)
                {
                    continue;
                }

                string familyType = null;
                if (type != null)
                {
                    try
                    {
                        familyType = type.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                    }
                    catch
                    {
                        familyType = null;
                    }
                }

                if (string.IsNullOrEmpty(familyType))
                {
                    familyType = opening.Name ?? string.Empty;
                }

                // For example, 3 × 7 × 1 ft = 21 ft³, which is about 0.59 m³. AreaM2 holds cubic
                // metres in this list.
                var volumeFt3 = width.Value * height.Value * wallThicknessFt.Value;
                string label = $"A detrarre: {OpeningKindLabel(opening)} RVT #{opening.Id.Value} - {familyType} "
                             + $"({Math.Round(Units.FeetToMeters(width.Value), 2)}x{Math.Round(Units.FeetToMeters(height.Value), 2)}x{Math.Round(Units.FeetToMeters(wallThicknessFt.Value), 2)} m)";

                result.Add(new WindowDeduction
                {
                    Label = label,
                    AreaM2 = Units.CubicFeetToCubicMeters(volumeFt3),
                    Kind = DeductionKind.Apertura
                });
            }

            return result;
        }

        /// <summary>
        /// The openings' reveals: for each hosted window or door, the perimeter (2×H + W, plus the sill W
        /// for windows when <paramref name="davanzale"/> is set) times the reveal depth — the wall thickness
        /// minus the frame <paramref name="telaioM"/>. Returned as negative areas.
        /// </summary>
        public static List<WindowDeduction> GetHostedOpeningReveals(Document doc, Element element, double? wallThicknessFt, ElementId phaseId, double telaioM, bool davanzale)
        {
            var result = new List<WindowDeduction>();
            if (!(element is Wall) || wallThicknessFt == null)
            {
                return result;
            }

            double thicknessM = Units.FeetToMeters(wallThicknessFt.Value);
            // Reveal depth in metres: a 0.30 m wall with a 0.08 m frame gives 0.22 m. A frame as
            // thick as the wall or thicker yields no reveals.
            double depthM = thicknessM - telaioM;
            if (depthM <= 0.0)
            {
                return result;
            }

            foreach (var id in element.GetDependentElements(HostedOpeningFilter))
            {
                var opening = doc.GetElement(id);
                if (opening == null)
                {
                    continue;
                }

                // A null phaseId turns phase filtering off here as well.
                if (phaseId != null && !PhaseHelper.IsPresent(doc, opening, phaseId))
                {
                    continue;
                }

                var type = GetElementType(doc, opening);
                var width = GetWidthFt(opening, type);
                var height = GetHeightFt(opening, type);
                if (width == null || height == null)
                {
                    continue;
                }

                double widthM = Units.FeetToMeters(width.Value);
                double heightM = Units.FeetToMeters(height.Value);
                bool isDoor = opening.Category?.Id.Value == (long)BuiltInCategory.OST_Doors;
                // Doors never get a sill term.
                double sills = davanzale && !isDoor ? widthM : 0.0;
                // For example, a 1.20 × 1.50 m window with a sill gives 2 × 1.50 + 1.20 + 1.20 =
                // 5.40 m. At a depth of 0.22 m that is −1.188 m²; without the sill it is −0.924
                // m².
                double perimeter = 2.0 * heightM + widthM + sills;

                string familyType = null;
                try
                {
                    familyType = type?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                }
                catch
                {
                    familyType = null;
                }

                if (string.IsNullOrEmpty(familyType))
                {
                    familyType = opening.Name ?? string.Empty;
                }

                string label = $"Spallette: {OpeningKindLabel(opening)} RVT #{opening.Id.Value} - {familyType} "
                             + $"(perimetro {Math.Round(perimeter, 2)} m x prof. {Math.Round(depthM, 2)} m)";

                // The sign is the opposite of the Apertura entries, which carry positive amounts.
                result.Add(new WindowDeduction
                {
                    Label = label,
                    AreaM2 = -(perimeter * depthM),
                    Kind = DeductionKind.Spallette
                });
            }

            return result;
        }

        /// <summary>
        /// Doors and windows — the categories of the openings a wall hosts.
        /// </summary>
        private static readonly ElementFilter HostedOpeningFilter = new LogicalOrFilter(
            new ElementCategoryFilter(BuiltInCategory.OST_Windows),
            new ElementCategoryFilter(BuiltInCategory.OST_Doors));

        /// <summary>
        /// A named parameter's display value, read on the element first and then on its type.
        /// <c>null</c> for no usable value (missing, wrong storage type, empty display).
        /// </summary>
        private static string GetParamDisplayValue(Document doc, Element element, Element elemType, string name)
        {
            foreach (var el in new[] { element, elemType })
            {
                if (el == null)
                {
                    continue;
                }

                var parameter = el.LookupParameter(name);
                // A missing or valueless parameter on the instance moves the search on to the
                // type.
                if (parameter == null || !parameter.HasValue)
                {
                    continue;
                }

                string value = null;
                try
                {
                    // AsValueString gives the value formatted in the project's display units.
                    value = parameter.AsValueString();
                }
                catch
                {
                    value = null;
                }

                // An empty formatted value falls back to the raw stored value. Doubles then appear
                // in internal units with invariant-culture digits.
                if (string.IsNullOrEmpty(value))
                {
                    try
                    {
                        value = parameter.StorageType switch
                        {
                            StorageType.String => parameter.AsString(),
                            StorageType.Integer => parameter.AsInteger().ToString(),
                            StorageType.Double => parameter.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
                            StorageType.ElementId => GetElementIdParamName(doc, parameter),
                            _ => null
                        };
                    }
                    catch
                    {
                        value = null;
                    }
                }

                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// The Name of the element an ElementId parameter refers to (e.g. a material).
        /// </summary>
        private static string GetElementIdParamName(Document doc, Parameter p)
        {
            var id = p.AsElementId();
            // An unset reference yields null, so the parameter counts as having no value.
            if (id == null || id == ElementId.InvalidElementId)
            {
                return null;
            }

            return doc.GetElement(id)?.Name;
        }

        /// <summary>
        /// The element's named parameters, in the order their names are listed, each rendered
        /// as "name: value" and joined with " - ".
        /// </summary>
        public static string RenderMisurazioneParams(Document doc, Element element, IReadOnlyList<string> paramNames)
        {
            // With no names the result is an empty string, never null.
            if (paramNames == null || paramNames.Count == 0)
            {
                return string.Empty;
            }

            var type = GetElementType(doc, element);
            var parts = new List<string>();
            foreach (var name in paramNames)
            {
                var value = GetParamDisplayValue(doc, element, type, name);
                // Names without a value are left out entirely, so names A, B, C with B empty give
                // "A: x - C: z".
                if (!string.IsNullOrEmpty(value))
                {
                    parts.Add(name + ": " + value);
                }
            }

            return string.Join(" - ", parts);
        }

    }
}
