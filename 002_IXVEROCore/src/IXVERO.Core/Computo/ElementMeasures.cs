namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Measures of an element, in metres, that a quantity rule can use as its base.
    /// A null value means the measure is not available.
    /// </summary>
    public class ElementMeasures
    {
        public double? LengthM { get; set; }
        public double? HeightM { get; set; }
        public double? WidthM { get; set; }
        public double? AreaM2 { get; set; }
        public double? VolumeM3 { get; set; }
        public double? SviluppoM { get; set; }
        /// <summary>
        /// Used as the base only by the Parametro rule, and read as is, with no unit conversion.
        /// </summary>
        public double? ParamValue { get; set; }
    }
}
