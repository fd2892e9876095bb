/*
 * Collects non-blocking print issues for one label document by running four checks in a fixed
 * order: object geometry against the template, text overflow in fixed boxes, missing fonts, and
 * image resolution. All four append to one shared list. Geometry and image checks work in template
 * millimetres. The text check converts sizes to WPF device-independent units (96 per inch) and
 * measures a throwaway TextBlock. Installed font names are gathered once per process into a
 * case-insensitive set that every later call reuses, and hidden objects are skipped by every
 * check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using TalviRen.Core.Data;
using TalviRen.Core.Documents;

using TalviRen.Core.Models;

namespace TalviRen.App.Services.Printing;

/// <summary>
/// Provides conservative print-preflight analysis for one rendered label document.
/// </summary>
public static class PrintPreflightService
{
    private const double DipsPerInch = 96d;
    private const double MillimetersPerInch = 25.4d;
    private const double PointsPerInch = 72d;
    /// <summary>
    /// Slack in millimetres so that rounding noise at an exact template edge is not reported as
    /// partially outside.
    /// </summary>
    private const double BoundsToleranceMm = 0.01d;
    private const double TextPaddingDips = 2d;
    /// <summary>
    /// Slack in DIPs that measured text may exceed before overflow is reported; the image check
    /// also multiplies the printer DPI by this value.
    /// </summary>
    private const double TextFitToleranceDips = 0.75d;
    /// <summary>
    /// Built on the first font check; the default Lazy mode runs the factory only once, even when
    /// several threads ask for it at the same moment.
    /// </summary>
    private static readonly Lazy<HashSet<string>> InstalledFonts = new(CreateInstalledFontSet);

    /// <summary>
    /// Axis-aligned box in template millimetres that encloses the object after rotation.
    /// </summary>
    private sealed record ObjectBounds(double Left, double Top, double Right, double Bottom);

    /// <summary>
    /// Evaluates one label document.
    /// </summary>
    /// <param name="document">The current label document.</param>
    /// <param name="targetDpi">The active printer DPI.</param>
    /// <returns>Non-blocking print readiness issues.</returns>
    public static IReadOnlyList<LabelPrintIssue> EvaluateDocument(LabelDocument document, int targetDpi)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Issues come out grouped by check, in the order of the calls below.
        var issues = new List<LabelPrintIssue>();
        EvaluateObjectGeometry(document, issues);
        EvaluateTextOverflow(document, issues);
        EvaluateFonts(document, issues);
        EvaluateImages(document, targetDpi, issues);
        return issues;
    }

    private static void EvaluateObjectGeometry(LabelDocument document, ICollection<LabelPrintIssue> issues)
    {
        var templateWidth = document.Layout.TemplateWidth;

        var templateHeight = document.Layout.TemplateHeight;

        // Without a positive template size containment cannot be judged, so no geometry issue is
        // produced, not even for objects with an invalid size.
        if (templateWidth <= 0d || templateHeight <= 0d)
        {
            return;
        }

        foreach (var item in document.Objects.Where(static x => x.IsVisible))
        {
            var name = GetObjectName(item);

            // Invalid objects are reported as errors and skipped, because their rotated bounds
            // could be NaN or infinite.
            if (!HasUsableGeometry(item))
            {
                issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Error,
                    name,
                    "The object has an invalid size and cannot be rendered reliably.",
                    "Resize or remove the object before printing."));

                continue;
            }

            var bounds = GetRotatedBounds(item);

            // Exact zero edges are used here, so an object whose right edge lies exactly on 0
            // counts as fully outside. This case is tested first, so an object gets at most one
            // geometry warning.
            var fullyOutside =
                bounds.Right <= 0d ||
                bounds.Bottom <= 0d ||
                bounds.Left >= templateWidth ||
                bounds.Top >= templateHeight;

            // Example: on a 50 mm template a right edge of 50.005 stays within tolerance, while
            // 50.02 triggers the warning.
            var partiallyOutside =
                bounds.Left < -BoundsToleranceMm ||
                bounds.Top < -BoundsToleranceMm ||
                bounds.Right > templateWidth + BoundsToleranceMm ||
                bounds.Bottom > templateHeight + BoundsToleranceMm;

            if (fullyOutside)
            {
                issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Warning,
                    name,
                    "The object is completely outside the label template and will not be visible on the printed label.",
                    "Move the object back inside the template or hide/delete it if it is no longer needed."));
            }
            else if (partiallyOutside)
            {
                issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Warning,
                    name,
                    "Part of the object extends outside the label template and may be clipped when printed.",
                    "Move or resize the object so its printable content stays inside the template."));
            }
        }
    }

    /// <summary>
    /// All five values must be finite. A line may have zero width or zero height (a horizontal or
    /// vertical line) but not both; every other object needs both sizes positive.
    /// </summary>
    private static bool HasUsableGeometry(LabelObject item)
    {
        if (!double.IsFinite(item.X)
            || !double.IsFinite(item.Y)
            || !double.IsFinite(item.Width)
            || !double.IsFinite(item.Height)
            || !double.IsFinite(item.Rotation))
        {
            return false;
        }

        if (item is LineObject)
        {
            return item.Width >= 0d && item.Height >= 0d && (item.Width > 0d || item.Height > 0d);
        }

        return item.Width > 0d && item.Height > 0d;
    }

    /// <summary>
    /// Bounding box of the rectangle rotated about its centre. Example: a 20×10 object at X=0, Y=0
    /// rotated 90° gives cos 0 and sin 1, a rotated box of 10×20 and centre (10,5), so the bounds
    /// are (5,-5,15,15) and it counts as partially outside.
    /// </summary>
    private static ObjectBounds GetRotatedBounds(LabelObject item)
    {
        var angle = item.Rotation * Math.PI / 180d;
        var cosine = Math.Abs(Math.Cos(angle));
        var sine = Math.Abs(Math.Sin(angle));
        var rotatedWidth = item.Width * cosine + item.Height * sine;
        var rotatedHeight = item.Width * sine + item.Height * cosine;
        var centerX = item.X + item.Width / 2d;
        var centerY = item.Y + item.Height / 2d;
        return new ObjectBounds(
            centerX - rotatedWidth / 2d,
            centerY - rotatedHeight / 2d,
            centerX + rotatedWidth / 2d,
            centerY + rotatedHeight / 2d);
    }

    private static void EvaluateTextOverflow(LabelDocument document, ICollection<LabelPrintIssue> issues)
    {
        foreach (var item in document.Objects.OfType<TextObject>().Where(static x => x.IsVisible))
        {
            // Only fixed-size boxes are checked; other fit modes and non-positive sizes are
            // skipped.
            if (item.FitMode != TextFitMode.Fixed || item.Width <= 0d || item.Height <= 0d)
            {
                continue;
            }

            var text = item.GetResolvedText(null);

            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            try
            {
                // The scale is clamped to 0.1–4, and a non-finite scale falls back to 1.
                var horizontalScale = double.IsFinite(item.HorizontalScale)
                    ? Math.Clamp(item.HorizontalScale, 0.1d, 4d)
                    : 1d;
                // Example: a 20 mm box is 75.59 DIPs, minus 2 of padding gives 73.59. The 0.1
                // floor keeps later divisions positive.
                var availableWidth = Math.Max(0.1d, MillimetersToDips(item.Width) - TextPaddingDips);
                var availableHeight = Math.Max(0.1d, MillimetersToDips(item.Height) - TextPaddingDips);
                // The text is stretched horizontally by the scale, so the wrap width is given in
                // unscaled units, and the measured width is scaled back up in the overflow test.
                var measureWidth = availableWidth / horizontalScale;

                var preview = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily(item.FontFamilyName),
                    FontSize = Math.Max(1d, PointsToDips(item.FontSize)),
                    FontWeight = item.IsBold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = item.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                    TextDecorations = item.IsUnderline ? TextDecorations.Underline : null,
                    TextWrapping = item.Wrapping == TextWrappingMode.Wrap
                        ? TextWrapping.Wrap
                        : TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.None
                };

                // Without wrapping the width is unbounded, so the TextBlock reports its natural
                // single-line width.
                var constrainedWidth = item.Wrapping == TextWrappingMode.Wrap
                    ? measureWidth
                    : double.PositiveInfinity;

                // Height is left unbounded so the desired height reflects the full wrapped text.
                preview.Measure(new Size(constrainedWidth, double.PositiveInfinity));
                var desired = preview.DesiredSize;

                // Example: measured width 60 at scale 1.5 gives 90, which is more than 73.59 +
                // 0.75, so the width overflows.
                var overflowsWidth = desired.Width * horizontalScale > availableWidth + TextFitToleranceDips;
                var overflowsHeight = desired.Height > availableHeight + TextFitToleranceDips;

                if (!overflowsWidth && !overflowsHeight)
                {
                    continue;
                }

                var axis = overflowsWidth && overflowsHeight
                    ? "width and height"
                    : overflowsWidth ? "width" : "height";

                issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Warning,
                    GetObjectName(item),
                    $"The current text exceeds the fixed text box {axis} and may be clipped when printed.",
                    "Resize the text box, reduce the font size, or use Shrink to Fit/Grow Height when appropriate."));
            }
            catch
            {
                // Keep preflight non-blocking and conservative if an unusual font or value cannot be measured.
            }
        }
    }

    private static void EvaluateFonts(LabelDocument document, ICollection<LabelPrintIssue> issues)
    {
        var installed = InstalledFonts.Value;

        // Keys join the source name and the font name. A missing font is therefore reported once
        // per object name, and objects that share a name share one report.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var text in document.Objects.OfType<TextObject>().Where(static x => x.IsVisible))
        {
            AddMissingFontIssue(
                installed,
                reported,
                text.FontFamilyName,
                GetObjectName(text),
                issues);
        }

        // Barcode fonts matter only when human-readable text is printed.
        foreach (var barcode in document.Objects.OfType<BarcodeObject>().Where(static x => x.IsVisible && x.ShowHumanReadableText))
        {
            AddMissingFontIssue(
                installed,
                reported,
                barcode.HumanReadableFontFamily,
                GetObjectName(barcode) + " / human-readable text",
                issues);
        }
    }

    private static void AddMissingFontIssue(
        ISet<string> installed,
        ISet<string> reported,
        string? fontName,
        string source,
        ICollection<LabelPrintIssue> issues)
    {
        // A null or blank name counts as no font and is never reported.
        var normalized = fontName?.Trim() ?? string.Empty;

        // The installed-font test runs before Add, so only missing fonts enter the reported set.
        // Add returns false for a repeat, which suppresses duplicates; the separator character
        // keeps the two parts of the key from running together.
        if (normalized.Length == 0 || installed.Contains(normalized) || !reported.Add(source + "\x1f" + normalized))
        {
            return;
        }

        issues.Add(new LabelPrintIssue(
            LabelPrintIssueSeverity.Warning,
            source,
            $"Font '{normalized}' is not installed. Windows may substitute another font and change the printed layout.",
            "Install the original font or choose an installed font before printing."));
    }

    private static void EvaluateImages(LabelDocument document, int targetDpi, ICollection<LabelPrintIssue> issues)
    {
        // Printer DPI is raised to at least 96.
        var printerDpi = Math.Max(96, targetDpi);

        // Example: a 300 DPI printer gives max(120, 225) = 225, while a 96 DPI printer gives 120.
        var minimumRecommendedDpi = Math.Max(120d, printerDpi * TextFitToleranceDips);

        foreach (var image in document.Objects.OfType<ImageObject>().Where(static x => x.IsVisible))
        {
            var source = GetObjectName(image);

            // Missing image data is an error, unlike low resolution.
            if (!image.HasImageData)
            {
                issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Error,
                    source,
                    "The image object has no embedded image data.",
                    "Reload or replace the image before printing."));

                continue;
            }

            // Images without a usable size get no resolution issue here.
            if (image.PixelWidth <= 0 || image.PixelHeight <= 0 || image.Width <= 0d || image.Height <= 0d)
            {
                continue;
            }

            // Example: 600 pixels across 50.8 mm (2 inches) gives 300 DPI.
            var horizontalDpi = image.PixelWidth / (image.Width / MillimetersPerInch);
            var verticalDpi = image.PixelHeight / (image.Height / MillimetersPerInch);
            // The weaker axis decides the quality.
            var effectiveDpi = Math.Min(horizontalDpi, verticalDpi);

            // A NaN or infinite result, from non-finite object sizes, is skipped without an issue.
            if (!double.IsFinite(effectiveDpi) || effectiveDpi >= minimumRecommendedDpi)
            {
                continue;
            }

            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Warning,
                source,
                $"The image is approximately {effectiveDpi:0} DPI at its current size, below the recommended quality for a {printerDpi} DPI printer.",
                "Use a higher-resolution image or reduce the image object's printed size."));
        }
    }

    /// <summary>
    /// Adds each family's source name and all of its localized names, trimmed, so a document font
    /// matches under any of them. If enumeration throws, the names already gathered are kept and a
    /// small fixed fallback set is added.
    /// </summary>
    private static HashSet<string> CreateInstalledFontSet()
    {
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var family in Fonts.SystemFontFamilies)
            {
                if (!string.IsNullOrWhiteSpace(family.Source))
                {
                    installed.Add(family.Source.Trim());
                }

                foreach (var value in family.FamilyNames.Values)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        installed.Add(value.Trim());
                    }
                }
            }
        }
        catch
        {
            installed.Add("Segoe UI");
            installed.Add("Arial");
            installed.Add("Tahoma");
        }

        return installed;
    }

    /// <summary>
    /// Unnamed objects are identified by their runtime type name.
    /// </summary>
    private static string GetObjectName(LabelObject item) => string.IsNullOrWhiteSpace(item.Name) ? item.GetType().Name : item.Name.Trim();

    /// <summary>
    /// 25.4 mm and 72 pt each equal 96 DIPs, so 12 pt becomes 16 DIPs.
    /// </summary>
    private static double MillimetersToDips(double millimeters) => millimeters * DipsPerInch / MillimetersPerInch;
    private static double PointsToDips(double points) => points * DipsPerInch / PointsPerInch;
}
