/*
 * Turns measured print errors into new printer offsets and size adjustments. Each new value is the
 * current value minus the observed error, clamped to a fixed range. All eight inputs must be
 * finite before any arithmetic runs.
 */
namespace TalviRen.Core.Configuration;

public static class PrinterCalibrationCorrection
{
    /// <summary>
    /// Offsets are limited to ±20 mm and size adjustments to ±10 mm.
    /// </summary>
    public const double MinimumOffsetMm = -20.0;
    public const double MaximumOffsetMm = 20.0;
    public const double MinimumSizeAdjustmentMm = -10.0;
    public const double MaximumSizeAdjustmentMm = 10.0;

    public static PrinterCalibrationCorrectionResult Calculate(
        double currentXOffsetMm,
        double currentYOffsetMm,
        double currentWidthAdjustmentMm,
        double currentHeightAdjustmentMm,
        double observedHorizontalShiftMm,
        double observedVerticalShiftMm,
        double observedWidthErrorMm,
        double observedHeightErrorMm)
    {
        ValidateFinite(currentXOffsetMm, nameof(currentXOffsetMm));
        ValidateFinite(currentYOffsetMm, nameof(currentYOffsetMm));
        ValidateFinite(currentWidthAdjustmentMm, nameof(currentWidthAdjustmentMm));
        ValidateFinite(currentHeightAdjustmentMm, nameof(currentHeightAdjustmentMm));
        ValidateFinite(observedHorizontalShiftMm, nameof(observedHorizontalShiftMm));
        ValidateFinite(observedVerticalShiftMm, nameof(observedVerticalShiftMm));
        ValidateFinite(observedWidthErrorMm, nameof(observedWidthErrorMm));
        ValidateFinite(observedHeightErrorMm, nameof(observedHeightErrorMm));

        // For example, an X offset of 1.5 with an observed shift of 0.8 becomes 0.7, while an X
        // offset of 19 with a shift of −3 gives 22, which is clamped to 20.
        return new PrinterCalibrationCorrectionResult(
            Math.Clamp(
                currentXOffsetMm - observedHorizontalShiftMm,
                MinimumOffsetMm,
                MaximumOffsetMm),
            Math.Clamp(
                currentYOffsetMm - observedVerticalShiftMm,
                MinimumOffsetMm,
                MaximumOffsetMm),
            Math.Clamp(
                currentWidthAdjustmentMm - observedWidthErrorMm,
                MinimumSizeAdjustmentMm,
                MaximumSizeAdjustmentMm),
            Math.Clamp(
                currentHeightAdjustmentMm - observedHeightErrorMm,
                MinimumSizeAdjustmentMm,
                MaximumSizeAdjustmentMm));
    }

    private static void ValidateFinite(double value, string parameterName)
    {
        // Checked first because Math.Clamp passes NaN through unchanged, so a NaN would otherwise
        // end up in the result; the exception names the failing parameter.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Calibration values must be finite numbers.");
        }
    }
}

/// <summary>
/// Holds the four corrected values in millimetres, already inside the limits.
/// </summary>
public readonly record struct PrinterCalibrationCorrectionResult(
    double XOffsetMm,
    double YOffsetMm,
    double WidthAdjustmentMm,
    double HeightAdjustmentMm);
