/*
 * Fits a paper size in millimetres into a fixed preview box and returns the scale, with a small
 * minimum size for each side.
 */
namespace TalviRen.App.ViewModels.WizardPages;

internal static class WizardPreviewMetrics
{
    public const double MaximumWidth = 190.0;
    public const double MaximumHeight = 130.0;
    public const double MinimumSize = 18.0;

    public static PreviewSize Calculate(double designWidth, double designHeight)
    {
        if (designWidth <= 0 || designHeight <= 0)
        {
            return new PreviewSize(MinimumSize, MinimumSize, 0.0);
        }

        // For 210 × 297 mm the scale is min(0.905, 0.438) = 0.438, giving a preview of 91.9 × 130
        // px.
        double scale = Math.Min(MaximumWidth / designWidth, MaximumHeight / designHeight);

        return new PreviewSize(
            Math.Max(MinimumSize, designWidth * scale),
            Math.Max(MinimumSize, designHeight * scale),
            scale);
    }
}
