using Autodesk.Revit.DB;

namespace IXVERO.Addin.Revit
{
    public static partial class ElementDimensionReader
    {
        /// <summary>
        /// The element's height, in internal (foot) units.
        /// Read from the Altezza/Height parameters, the wall's unconnected height or the
        /// generic/family height parameter. Elements matched by <see cref="IsOpeningInfill"/>
        /// carry no height at all.
        /// </summary>
        public static double? GetHeightFt(Element element, Element elemType)
        {
            if (IsOpeningInfill(element))
            {
                return null;
            }

            return FindDimParam(element, elemType, new[] { "Altezza", "Height" },
                new[] { BuiltInParameter.WALL_USER_HEIGHT_PARAM, BuiltInParameter.GENERIC_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM });
        }
    }
}
