/*
 * Converts lengths between millimetres, device-independent units at 96 per inch, and printer dots
 * at a given DPI. Every conversion goes through inches.
 */
namespace TalviRen.Core.Printing;

public static class PrintUnitConverter
{
    public const double MillimetersPerInch = 25.4;
    public const double DipsPerInch = 96.0;

    /// <summary>
    /// 96 / 25.4 gives about 3.7795 units per millimetre, so 10 mm becomes about 37.8.
    /// </summary>
    public static double DipsPerMillimeter =>
        DipsPerInch / MillimetersPerInch;

    public static double MillimetersToDips(double millimeters)
    {
        return millimeters * DipsPerMillimeter;
    }

    public static double DipsToMillimeters(double dips)
    {
        return dips / DipsPerMillimeter;
    }

    /// <summary>
    /// The result is not rounded: 10 mm at 300 DPI gives 10 / 25.4 × 300 ≈ 118.11 dots.
    /// </summary>
    public static double MillimetersToDevicePixels(
        double millimeters,
        int dpi)
    {
        // Zero or negative DPI is rejected in both directions, so the two methods keep the same
        // valid range.
        if (dpi <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(dpi),
                dpi,
                "Printer DPI must be greater than zero.");
        }

        return millimeters / MillimetersPerInch * dpi;
    }

    public static double DevicePixelsToMillimeters(
        double pixels,
        int dpi)
    {
        if (dpi <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(dpi),
                dpi,
                "Printer DPI must be greater than zero.");
        }

        return pixels / dpi * MillimetersPerInch;
    }
}
