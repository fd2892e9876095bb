/*
 * One printer's calibration: offsets and size adjustments in millimetres that correct where and
 * how large the label prints, and two compatibility switches. Nothing is applied unless the
 * profile is enabled. UpdatedUtc stays at its default until the profile is saved.
 */
using TalviRen.Core.Configuration;

namespace TalviRen.App.Services.Printing;

public sealed class PrinterCalibrationProfile
{
    public string PrinterName { get; set; } = string.Empty;

    public bool IsEnabled { get; set; }

    public double XOffsetMm { get; set; }

    public double YOffsetMm { get; set; }

    public double WidthAdjustmentMm { get; set; }

    public double HeightAdjustmentMm { get; set; }

    public bool UseGdiCompatibilityPrinting { get; set; }

    public bool UseOppositePhysicalFeedDirection { get; set; }

    public DateTimeOffset UpdatedUtc { get; set; }

    public bool HasAdjustment =>
        XOffsetMm != 0d || YOffsetMm != 0d || WidthAdjustmentMm != 0d || HeightAdjustmentMm != 0d;

    /// <summary>
    /// True when the enabled profile changes anything about printing.
    /// </summary>
    public bool IsActive =>
        IsEnabled && (HasAdjustment || UseGdiCompatibilityPrinting || UseOppositePhysicalFeedDirection);

    public PrinterCalibrationProfile Clone() => (PrinterCalibrationProfile)MemberwiseClone();

    /// <summary>
    /// Trims the printer name and clamps the values to the calibration limits (offsets ±20 mm,
    /// size adjustments ±10 mm); a value that is not a finite number becomes 0.
    /// </summary>
    public void Normalize()
    {
        PrinterName = PrinterName?.Trim() ?? string.Empty;
        XOffsetMm = Clamp(XOffsetMm, PrinterCalibrationCorrection.MinimumOffsetMm, PrinterCalibrationCorrection.MaximumOffsetMm);
        YOffsetMm = Clamp(YOffsetMm, PrinterCalibrationCorrection.MinimumOffsetMm, PrinterCalibrationCorrection.MaximumOffsetMm);
        WidthAdjustmentMm = Clamp(WidthAdjustmentMm, PrinterCalibrationCorrection.MinimumSizeAdjustmentMm, PrinterCalibrationCorrection.MaximumSizeAdjustmentMm);
        HeightAdjustmentMm = Clamp(HeightAdjustmentMm, PrinterCalibrationCorrection.MinimumSizeAdjustmentMm, PrinterCalibrationCorrection.MaximumSizeAdjustmentMm);
    }

    private static double Clamp(double value, double minimum, double maximum) =>
        double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : 0d;
}
