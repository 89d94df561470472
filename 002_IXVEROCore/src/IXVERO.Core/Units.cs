/*
 * Converts imperial lengths, areas and volumes to metric by multiplying by the exact foot-to-metre
 * factor once per dimension, so areas square it and volumes cube it.
 */
namespace IXVERO.Core;

public static class Units
{
    private const double FeetToMetersFactor = 0.3048;

    public static double FeetToMeters(double feet) => feet * FeetToMetersFactor;

    public static double SquareFeetToSquareMeters(double squareFeet)
        => squareFeet * FeetToMetersFactor * FeetToMetersFactor;

    public static double CubicFeetToCubicMeters(double cubicFeet)
        => cubicFeet * FeetToMetersFactor * FeetToMetersFactor * FeetToMetersFactor;

    public static double FeetToMillimeters(double feet) => feet * FeetToMetersFactor * 1000d;
}
