/*
 * Applies property edits to the selected barcode and reports how well it prints at the document's
 * printer resolution. Each setter follows the same order: check that a document and a barcode are
 * selected, and that the value would change; take a history snapshot; change the model; then
 * commit with a message. The value from CommitHistoryEdit becomes the setter's own result. The
 * sizing members build one quality report from the barcode's unrotated size. The view state, the
 * status text and the resize to an adjacent module size all come from that report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalviRen.Barcode;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalviRen.App.Editing;
using TalviRen.App.ViewModels;
using TalviRen.App.Services;
using Shapes = System.Windows.Shapes;
using WpfPoint = System.Windows.Point;
using WpfColors = System.Windows.Media.Colors;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfPen = System.Windows.Media.Pen;
using WpfPath = System.Windows.Shapes.Path;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl : UserControl
{
    /// <summary>
    /// Returns false without recording history when nothing is selected or the alignment is already
    /// set, so the caller can tell a real edit from a no-op.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableAlignment(TextHorizontalAlignment alignment)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || barcode.HumanReadableAlignment == alignment)
        {
            return false;
        }
        // The snapshot must come before the change; taking it afterwards would make undo restore
        // the already-edited state.
        var old = CaptureHistorySnapshot();
        barcode.HumanReadableAlignment = alignment;
        return CommitHistoryEdit(old, $"{barcode.Name} readable text alignment changed to {alignment}.");
    }
    public bool SetPrimaryBarcodeHumanReadableCharacterSpacing(double value)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode)
        {
            return false;
        }
        // The value is clamped before the no-change test, so out-of-range input settles on the
        // bound: 25 becomes 20, and a second 25 then returns false because 20 is already stored.
        var limited = Math.Clamp(value, -2, 20);
        if (AreEqual(barcode.HumanReadableCharacterSpacingMm, limited))
        {
            return false;
        }
        var old = CaptureHistorySnapshot();
        barcode.HumanReadableCharacterSpacingMm = limited;
        return CommitHistoryEdit(old, $"{barcode.Name} readable text spacing changed to {limited:0.###} mm.");
    }
    public bool SetPrimaryBarcodeHumanReadableColor(string colorText)
    {
        // Blank text is rejected, and the comparison ignores case, so a colour that differs from
        // the stored one only in letter case counts as no change.
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || string.IsNullOrWhiteSpace(colorText) || string.Equals(barcode.HumanReadableColor, colorText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var old = CaptureHistorySnapshot();
        barcode.HumanReadableColor = colorText;
        return CommitHistoryEdit(old, barcode.Name + " readable text color changed.");
    }
    public bool SetPrimaryBarcodeExtendGuardBars(bool extend)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || barcode.ExtendGuardBars == extend)
        {
            return false;
        }
        var old = CaptureHistorySnapshot();
        barcode.ExtendGuardBars = extend;
        return CommitHistoryEdit(old, barcode.Name + " extended guard bars " + (extend ? "enabled" : "disabled") + ".");
    }
    public bool SetPrimaryBarcodeGuardBarExtension(double value)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode)
        {
            return false;
        }
        // Clamped to 0–25 mm, so a negative request becomes 0 and a request of 30 stores 25.
        var limited = Math.Clamp(value, 0, 25);
        if (AreEqual(barcode.GuardBarExtensionMm, limited))
        {
            return false;
        }
        var old = CaptureHistorySnapshot();
        barcode.GuardBarExtensionMm = limited;
        return CommitHistoryEdit(old, $"{barcode.Name} guard bar extension changed to {limited:0.###} mm.");
    }
    public bool SetPrimaryBarcodeEanLeadingDigitOffset(double value)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode)
        {
            return false;
        }

        // The offset may be negative and is clamped to ±10 mm; -12 becomes -10.
        var limited = Math.Clamp(value, -10, 10);
        if (AreEqual(barcode.EanLeadingDigitVerticalOffsetMm, limited))
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.EanLeadingDigitVerticalOffsetMm = limited;
        return CommitHistoryEdit(old, $"{barcode.Name} EAN leading digit offset changed to {limited:0.###} mm.");
    }
    public bool SetPrimaryBarcodeEanLeadingDigitGuardGap(double value)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode)
        {
            return false;
        }

        var limited = Math.Clamp(value, 0, 10);
        if (AreEqual(barcode.EanLeadingDigitGuardGapMm, limited))
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.EanLeadingDigitGuardGapMm = limited;
        return CommitHistoryEdit(old, $"{barcode.Name} EAN leading digit guard gap changed to {limited:0.###} mm.");
    }
    /// <summary>
    /// Turns GS1 mode on or off. If the symbology has no GS1 support, the request is forced to
    /// false, so asking to enable it only succeeds in turning it off or returns false.
    /// </summary>
    public bool SetPrimaryBarcodeIsGs1(bool isGs1)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode)
        {
            return false;
        }

        var supported = BarcodeCatalog.Get(barcode.Symbology).SupportsGs1;
        var normalized = supported && isGs1;
        if (barcode.IsGs1 == normalized)
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        // The human-readable text is read before IsGs1 changes, while the barcode is still in GS1
        // mode. This only happens when leaving GS1 mode with element bindings present.
        var plainText = !normalized && barcode.Gs1ElementBindings.Count > 0
            ? barcode.GetHumanReadableText(_variableDataRecordContext)
            : null;
        barcode.IsGs1 = normalized;
        // When leaving a structured GS1 setup, the per-element bindings are dropped. The text read
        // above becomes a static value, preview and fallback, so the barcode keeps showing the
        // same data.
        if (plainText is not null)
        {
            barcode.Gs1ElementBindings = new();
            barcode.DataBinding = new ObjectValueBinding
            {
                SourceKind = ValueSourceKind.Static,
                StaticValue = plainText,
                PreviewValue = plainText,
                FallbackValue = plainText
            };
            barcode.Data = plainText;
        }

        return CommitHistoryEdit(old, barcode.Name + " GS1 mode " + (normalized ? "enabled" : "disabled") + ".");
    }

    /// <summary>
    /// Accepts only barcodes whose data source is static, because the element string is written
    /// straight into Data.
    /// </summary>
    public bool SetPrimaryBarcodeGs1Data(string? data)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || barcode.DataBinding.SourceKind != ValueSourceKind.Static)
        {
            return false;
        }

        if (!BarcodeCatalog.Get(barcode.Symbology).SupportsGs1)
        {
            return false;
        }

        // Parsing must succeed and association validation must return no issues; any one failure
        // leaves the barcode untouched and returns false.
        var parseResult = Gs1ElementStringParser.Parse(data!);
        if (!parseResult.IsSuccess
            || parseResult.ElementString is null
            || Gs1AssociationValidator.Validate(parseResult.ElementString.Elements).Count > 0)
        {
            return false;
        }

        // The comparison uses the bracketed form from the parser, so input that parses to the same
        // elements as the stored data counts as no change.
        var normalized = parseResult.ElementString.ToBracketedString();
        if (barcode.IsGs1 && string.Equals(barcode.Data, normalized, StringComparison.Ordinal))
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.IsGs1 = true;
        barcode.Data = normalized;
        // Any structured element bindings are cleared, so the static element string becomes the
        // only data source.
        barcode.Gs1ElementBindings = new();
        return CommitHistoryEdit(old, barcode.Name + " GS1 element string changed.");
    }

    /// <summary>
    /// Replaces the data with a structured GS1 setup: the text to display, one aggregate binding
    /// and a non-empty list of per-element bindings. Null binding arguments throw; a missing
    /// selection, a symbology without GS1 support or an empty element list return false.
    /// </summary>
    public bool SetPrimaryBarcodeGs1Binding(string displayData, ObjectValueBinding aggregateBinding, IReadOnlyList<Gs1ElementValueBinding> elementBindings)
    {
        ArgumentNullException.ThrowIfNull(aggregateBinding);
        ArgumentNullException.ThrowIfNull(elementBindings);
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode)
        {
            return false;
        }

        if (!BarcodeCatalog.Get(barcode.Symbology).SupportsGs1 || elementBindings.Count == 0)
        {
            return false;
        }

        // Clones are stored rather than the caller's instances, and the no-change test compares
        // against these same clones.
        var clonedElementBindings = elementBindings.Select(element => element.Clone()).ToList();
        var clonedAggregate = aggregateBinding.Clone();
        var normalizedDisplayData = displayData ?? string.Empty;
        // Nothing is recorded only when all four parts already match: GS1 mode, display text,
        // aggregate binding and element bindings.
        var unchanged =
            barcode.IsGs1
            && string.Equals(barcode.Data, normalizedDisplayData, StringComparison.Ordinal)
            && BindingsEqual(barcode.DataBinding, clonedAggregate)
            && Gs1ElementBindingsEqual(barcode.Gs1ElementBindings, clonedElementBindings);
        if (unchanged)
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.IsGs1 = true;
        barcode.Data = normalizedDisplayData;
        barcode.DataBinding = clonedAggregate;
        barcode.Gs1ElementBindings = clonedElementBindings;
        return CommitHistoryEdit(old, barcode.Name + " structured GS1 data changed.");
    }

    /// <summary>
    /// Compares element lists position by position, so the same elements in another order count as
    /// different.
    /// </summary>
    private static bool Gs1ElementBindingsEqual(IReadOnlyList<Gs1ElementValueBinding> left, IReadOnlyList<Gs1ElementValueBinding> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            var first = left[index];
            var second = right[index];
            if (!string.Equals(first.Ai, second.Ai, StringComparison.Ordinal)
                || first.RequiresSeparatorWhenFollowed != second.RequiresSeparatorWhenFollowed
                || !BindingsEqual(first.ValueBinding ?? new ObjectValueBinding(), second.ValueBinding ?? new ObjectValueBinding()))
            {
                return false;
            }
        }

        return true;
    }

    public bool SetPrimaryBarcodeErrorCorrectionLevel(BarcodeErrorCorrectionLevel level)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || barcode.ErrorCorrectionLevel == level)
        {
            return false;
        }
        var old = CaptureHistorySnapshot();
        barcode.ErrorCorrectionLevel = level;
        return CommitHistoryEdit(old, $"{barcode.Name} error correction changed to {level}.");
    }
    public bool SetPrimaryBarcodeCharacterSet(string characterSet)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode)
        {
            return false;
        }

        // Blank input falls back to "UTF-8"; other input is trimmed, and the comparison ignores
        // case, so " utf-8 " matches a stored "UTF-8" and returns false.
        var normalized = string.IsNullOrWhiteSpace(characterSet) ? "UTF-8" : characterSet.Trim();
        if (string.Equals(barcode.CharacterSet, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.CharacterSet = normalized;
        return CommitHistoryEdit(old, barcode.Name + " character set changed to " + normalized + ".");
    }
    public bool SetPrimaryBarcodeForegroundColor(string colorText)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || string.IsNullOrWhiteSpace(colorText) || string.Equals(barcode.ForegroundColor, colorText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var old = CaptureHistorySnapshot();
        barcode.ForegroundColor = colorText;
        return CommitHistoryEdit(old, barcode.Name + " foreground color changed.");
    }
    public bool SetPrimaryBarcodeBackgroundColor(string colorText)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || string.IsNullOrWhiteSpace(colorText) || string.Equals(barcode.BackgroundColor, colorText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var old = CaptureHistorySnapshot();
        barcode.BackgroundColor = colorText;
        return CommitHistoryEdit(old, barcode.Name + " background color changed.");
    }


    /// <summary>
    /// Only QR codes can have a centre logo; for other symbologies this returns false.
    /// </summary>
    public bool SetPrimaryBarcodeShowQrLogo(bool showLogo)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || barcode.Symbology != BarcodeSymbology.QrCode || barcode.ShowQrLogo == showLogo)
        {
            return false;
        }
        var old = CaptureHistorySnapshot();
        barcode.ShowQrLogo = showLogo;
        return CommitHistoryEdit(old, barcode.Name + " center logo " + (showLogo ? "enabled" : "disabled") + ".");
    }

    /// <summary>
    /// Stores the logo data and, in the same undo step, shows the logo and sets error correction to
    /// level H. Undo therefore restores all three. Null file name or MIME type are stored as empty
    /// strings.
    /// </summary>
    public bool SetPrimaryBarcodeQrLogoImage(string? fileName, string? mimeType, string dataBase64)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || barcode.Symbology != BarcodeSymbology.QrCode || string.IsNullOrWhiteSpace(dataBase64))
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.QrLogoFileName = fileName ?? string.Empty;
        barcode.QrLogoMimeType = mimeType ?? string.Empty;
        barcode.QrLogoDataBase64 = dataBase64;
        barcode.ShowQrLogo = true;
        barcode.ErrorCorrectionLevel = BarcodeErrorCorrectionLevel.High;
        return CommitHistoryEdit(old, barcode.Name + " center logo changed.");
    }

    /// <summary>
    /// The guard tests whether logo data is present, not the symbology. Clearing it also hides the
    /// logo, all in one history entry.
    /// </summary>
    public bool RemovePrimaryBarcodeQrLogoImage()
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || !barcode.HasQrLogoData)
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.ShowQrLogo = false;
        barcode.QrLogoFileName = string.Empty;
        barcode.QrLogoMimeType = string.Empty;
        barcode.QrLogoDataBase64 = string.Empty;
        return CommitHistoryEdit(old, barcode.Name + " center logo removed.");
    }

    public bool SetPrimaryBarcodeQrLogoSizePercent(double value)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || barcode.Symbology != BarcodeSymbology.QrCode)
        {
            return false;
        }

        // The logo size is kept between 8 and 20 percent; a request of 30 stores 20.
        var limited = Math.Clamp(value, 8, 20);
        if (AreEqual(barcode.QrLogoSizePercent, limited))
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.QrLogoSizePercent = limited;
        return CommitHistoryEdit(old, $"{barcode.Name} center logo size changed to {limited:0.#}%.");
    }

    public bool SetPrimaryBarcodeQrLogoBackgroundEnabled(bool enabled)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode || barcode.Symbology != BarcodeSymbology.QrCode || barcode.QrLogoBackgroundEnabled == enabled)
        {
            return false;
        }

        var old = CaptureHistorySnapshot();
        barcode.QrLogoBackgroundEnabled = enabled;
        return CommitHistoryEdit(old, barcode.Name + " logo background " + (enabled ? "enabled" : "disabled") + ".");
    }

    /// <summary>
    /// Builds what the sizing panel shows: status text, quality, and whether the smaller or larger
    /// buttons are enabled. With no selected barcode it returns empty text marked Invalid, with
    /// both buttons off.
    /// </summary>
    public BarcodePrinterSizingViewState GetPrimaryBarcodePrinterSizingState()
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { } barcode)
        {
            return new BarcodePrinterSizingViewState(string.Empty, BarcodePrintQualityLevel.Invalid, false, false);
        }

        var report = CreateBarcodeQualityReport(barcode);
        var sizing = report.Sizing;
        // Without a sizing result only the report text and quality are shown, and neither resize
        // direction is offered.
        if (sizing is null)
        {
            return new BarcodePrinterSizingViewState(report.ToDisplayText(), report.Quality, false, false);
        }

        // For a valid sizing at 3 dots per module, smaller is 2 and larger is 4. At 1 dot, smaller
        // is 0, so decreasing is disabled by the ">= 1" test.
        var smaller = GetAdjacentPrinterModuleDots(sizing, -1);
        var larger = GetAdjacentPrinterModuleDots(sizing, 1);
        // Both buttons need an unlocked barcode, and decreasing also needs a valid report. Growing
        // from an invalid report is allowed. The same fit rules apply in
        // ResizePrimaryBarcodeToAdjacentPrinterSize, so an enabled button leads to a resize that
        // can succeed.
        var canDecrease = report.IsValid &&
                          !barcode.IsLocked &&
                          smaller >= 1 &&
                          CanFitBarcodePrinterSize(barcode, sizing, smaller);
        var canIncrease = !barcode.IsLocked &&
                          larger >= 1 &&
                          CanFitBarcodePrinterSize(barcode, sizing, larger);
        return new BarcodePrinterSizingViewState(report.ToDisplayText(), report.Quality, canDecrease, canIncrease);
    }

    /// <summary>
    /// At a quarter turn the object's width and height are swapped before validation, so the
    /// validator always sees the unrotated symbol. A barcode rotated 90° with Width 15 and Height
    /// 40 is checked as 40 wide and 15 high.
    /// </summary>
    private BarcodeQualityReport CreateBarcodeQualityReport(BarcodeObject barcodeObject)
    {
        var turned = IsBarcodeQuarterTurn(barcodeObject);
        var intrinsicWidth = turned ? barcodeObject.Height : barcodeObject.Width;
        var intrinsicHeight = turned ? barcodeObject.Width : barcodeObject.Height;
        return BarcodeQualityValidator.Validate(barcodeObject, _barcodeEncoder, GetTargetPrinterDpi(), intrinsicWidth, intrinsicHeight);
    }

    /// <summary>
    /// Each call builds a fresh report, so asking for both status and quality runs the validator
    /// twice.
    /// </summary>
    public string GetPrimaryBarcodeStatus()
    {
        return GetPrimaryBarcodePrinterSizingState().StatusText;
    }

    public BarcodePrintQualityLevel GetPrimaryBarcodePrintQuality()
    {
        return GetPrimaryBarcodePrinterSizingState().Quality;
    }

    /// <summary>
    /// Turns a sizing result into a multi-line status message. An invalid sizing also shows the
    /// width the object would need.
    /// </summary>
    private static string BuildBarcodePrintStatusText(BarcodeObject barcodeObject, BarcodePrintSizingResult sizing, string? errorMessage)
    {
        if (!sizing.IsValid)
        {
            // The guidance width uses at least 1 dot per module, so a ModuleDots of 0 still gives
            // a usable minimum width.
            var dotsPerModuleForGuidance = Math.Max(1, sizing.ModuleDots);
            var requiredWidthForGuidance = BarcodePrintSizingCalculator.GetRequiredWidthMm(
                sizing.TotalWidthModules,
                sizing.TargetDpi,
                dotsPerModuleForGuidance);
            // The error text prefers the sizing's own message, then the one passed in, and then a
            // generic sentence.
            return $"Invalid: {sizing.ErrorMessage ?? errorMessage ?? "The barcode does not fit."}\n" +
                   $"Printer: {sizing.TargetDpi} DPI; " +
                   $"object width: {sizing.AvailableWidthMm:0.###} mm\n" +
                   $"Required valid width: {requiredWidthForGuidance:0.###} mm " +
                   $"at {dotsPerModuleForGuidance} dot{(dotsPerModuleForGuidance == 1 ? string.Empty : "s")} per module.";
        }

        var quality = sizing.Quality switch
        {
            BarcodePrintQualityLevel.Good => "Good",
            BarcodePrintQualityLevel.Acceptable => "Acceptable",
            BarcodePrintQualityLevel.Warning => "Warning",
            _ => "Invalid"
        };

        var previous = sizing.PreviousValidWidthMm.HasValue
            ? $"{sizing.PreviousValidWidthMm.Value:0.###} mm"
            : "none";
        // The recommended quiet zone is shown only when the current one differs from it.
        var quietZone = sizing.QuietZoneIsRecommended
            ? $"{sizing.QuietZoneModules} modules"
            : $"{sizing.QuietZoneModules} modules; " +
              $"recommended {sizing.RecommendedQuietZoneModules}";

        return $"{quality}: {GetBarcodeSymbologyDescription(barcodeObject.Symbology)}\n" +
               $"Printer: {sizing.TargetDpi} DPI; " +
               $"module: {sizing.ModuleDots} dot{(sizing.ModuleDots == 1 ? string.Empty : "s")} " +
               $"({sizing.ModuleWidthMm:0.###} mm)\n" +
               $"Rendered width: {sizing.RenderedWidthMm:0.###} mm; " +
               $"object width: {sizing.AvailableWidthMm:0.###} mm\n" +
               $"Quiet zone: {quietZone}\n" +
               $"Previous valid width: {previous}; " +
               $"next valid width: {sizing.NextValidWidthMm:0.###} mm.";
    }

    /// <summary>
    /// Returns true whenever a sizing result exists, even an invalid one. The error message is set
    /// only when the report is invalid.
    /// </summary>
    private bool TryGetBarcodePrintSizing(BarcodeObject barcodeObject, out BarcodePrintSizingResult? sizing, out string? errorMessage)
    {
        var report = CreateBarcodeQualityReport(barcodeObject);
        sizing = report.Sizing;
        errorMessage = report.IsValid ? null : report.ToDisplayText();
        return sizing is not null;
    }

    /// <summary>
    /// Subtracts the readable text's height and gap from the barcode height. The text height is
    /// capped at 42% of the height, so a 20 mm barcode loses at most 8.4 mm to text before the gap.
    /// The result never drops below zero.
    /// </summary>
    private double GetBarcodeAvailableHeightMillimeters(BarcodeObject barcodeObject, double intrinsicHeight)
    {
        if (!barcodeObject.ShowHumanReadableText || string.IsNullOrEmpty(barcodeObject.GetHumanReadableText()))
        {
            return Math.Max(0, intrinsicHeight);
        }

        var textHeight = Math.Min(intrinsicHeight * 0.42, Math.Max(0.1, barcodeObject.HumanReadableFontSize * MillimetersPerInch / PointsPerInch * 1.35));
        return Math.Max(0, intrinsicHeight - textHeight - Math.Max(0, barcodeObject.HumanReadableGapMm));
    }

    private static bool IsBarcodeQuarterTurn(BarcodeObject barcodeObject)
    {
        // The rotation is normalised first, so only the normalised values 90 and 270 count as a
        // quarter turn.
        var normalizedRotation = NormalizeRightAngle(barcodeObject.Rotation);
        return normalizedRotation == 90 || normalizedRotation == 270;
    }

    private int GetTargetPrinterDpi()
    {
        // Falls back to 203 when there is no document or its printer resolution is zero or
        // negative.
        return Document?.Printer.ResolutionDpi is > 0 ? Document.Printer.ResolutionDpi.Value : 203;
    }

    /// <summary>
    /// Resizes the barcode to the module size one step smaller or larger and records it as one
    /// undoable edit. Locked barcodes, missing sizing results and sizes that would not fit the
    /// template all return false.
    /// </summary>
    private bool ResizePrimaryBarcodeToAdjacentPrinterSize(int direction)
    {
        if (Document is null || PrimaryObject as BarcodeObject is not { IsLocked: false } barcodeObject ||
            !TryGetBarcodePrintSizing(barcodeObject, out var sizing, out _) || sizing is null)
        {
            return false;
        }

        var targetDots = GetAdjacentPrinterModuleDots(sizing, direction);
        if (targetDots < 1 || !CanFitBarcodePrinterSize(barcodeObject, sizing, targetDots))
        {
            return false;
        }

        // The new width is the exact width the symbol's module count needs at the target dots per
        // module and DPI.
        var intrinsicWidth = BarcodePrintSizingCalculator.GetRequiredWidthMm(
            sizing.TotalWidthModules,
            sizing.TargetDpi,
            targetDots);
        var capabilities = BarcodeCatalog.Get(barcodeObject.Symbology);
        var turned = IsBarcodeQuarterTurn(barcodeObject);
        var intrinsicHeight = turned ? barcodeObject.Width : barcodeObject.Height;
        var unsqueezedHeight = intrinsicHeight;
        // Only 2D symbols get a new height from their module rows. The part of the current height
        // above the available symbol height is kept on top. A 1D barcode keeps its height.
        if (capabilities.IsTwoDimensional)
        {
            var guardExtensions = Math.Max(0, intrinsicHeight - sizing.AvailableHeightMm);
            unsqueezedHeight = BarcodePrintSizingCalculator.GetRequiredHeightMm(
                sizing.TotalHeightModules,
                sizing.TargetDpi,
                targetDots) + guardExtensions;
        }
        // The computed size is for the unrotated symbol, so at a quarter turn it is swapped back
        // into object width and height.
        var newWidth = turned ? unsqueezedHeight : intrinsicWidth;
        var newHeight = turned ? intrinsicWidth : unsqueezedHeight;
        // The resize keeps the centre in place, then clamps the position into the template. With X
        // 10 and Width 30 the centre is 25. A new width of 40 gives X 5, and on a 40 mm template
        // that is clamped to 0.
        var centerX = barcodeObject.X + barcodeObject.Width / 2;
        var centerY = barcodeObject.Y + barcodeObject.Height / 2;
        var x = Math.Clamp(centerX - newWidth / 2, 0, Math.Max(0, Document.Layout.TemplateWidth - newWidth));
        var y = Math.Clamp(centerY - newHeight / 2, 0, Math.Max(0, Document.Layout.TemplateHeight - newHeight));

        var old = CaptureHistorySnapshot();
        barcodeObject.X = x;
        barcodeObject.Y = y;
        barcodeObject.Width = newWidth;
        barcodeObject.Height = newHeight;
        // The module size is also written into the field that matches the sizing mode.
        // FixedModule stores it in millimetres: the dot count is multiplied by
        // MillimetersPerInch and divided by the DPI. Other modes change only the size.
        if (barcodeObject.SizingMode == BarcodeSizingMode.FixedPrinterDots)
        {
            barcodeObject.PrinterModuleDots = targetDots;
        }
        else if (barcodeObject.SizingMode == BarcodeSizingMode.FixedModule)
        {
            barcodeObject.ModuleWidthMm = targetDots * MillimetersPerInch / sizing.TargetDpi;
        }

        return CommitHistoryEdit(
            old,
            $"{barcodeObject.Name} resized to {targetDots} printer dot{(targetDots == 1 ? string.Empty : "s")} per module.");
    }

    /// <summary>
    /// Any positive direction means +1 and any negative one -1, so 5 behaves like 1.
    /// </summary>
    private static int GetAdjacentPrinterModuleDots(BarcodePrintSizingResult sizing, int direction)
    {
        var normalizedDirection = Math.Sign(direction);
        // When growing from an invalid sizing, the target is the current module size (at least 1)
        // rather than the next one. With ModuleDots 2 the result is 2, so the object is widened
        // until that size fits; with ModuleDots 0 it becomes 1.
        if (normalizedDirection > 0 && !sizing.IsValid)
        {
            return Math.Max(1, sizing.ModuleDots);
        }

        return sizing.ModuleDots + normalizedDirection;
    }

    /// <summary>
    /// Repeats the size calculation from ResizePrimaryBarcodeToAdjacentPrinterSize, so both must
    /// change together or enabled buttons and real resizes will disagree. It checks only that the
    /// size fits the template, not the position.
    /// </summary>
    private bool CanFitBarcodePrinterSize(BarcodeObject barcodeObject, BarcodePrintSizingResult sizing, int targetDots)
    {
        if (Document is null)
        {
            return false;
        }

        var intrinsicWidth = BarcodePrintSizingCalculator.GetRequiredWidthMm(
            sizing.TotalWidthModules,
            sizing.TargetDpi,
            targetDots);
        var capabilities = BarcodeCatalog.Get(barcodeObject.Symbology);
        var turned = IsBarcodeQuarterTurn(barcodeObject);
        var intrinsicHeight = turned ? barcodeObject.Width : barcodeObject.Height;
        var unsqueezedHeight = intrinsicHeight;
        if (capabilities.IsTwoDimensional)
        {
            var guardExtensions = Math.Max(0, intrinsicHeight - sizing.AvailableHeightMm);
            unsqueezedHeight = BarcodePrintSizingCalculator.GetRequiredHeightMm(
                sizing.TotalHeightModules,
                sizing.TargetDpi,
                targetDots) + guardExtensions;
        }
        var width = turned ? unsqueezedHeight : intrinsicWidth;
        var height = turned ? intrinsicWidth : unsqueezedHeight;
        // The small tolerance lets a size that matches the template edge, apart from
        // floating-point rounding, still count as fitting.
        return width <= Document.Layout.TemplateWidth + 0.0001 &&
               height <= Document.Layout.TemplateHeight + 0.0001;
    }

    private static string GetBarcodeSymbologyDescription(BarcodeSymbology symbology)
    {
        return BarcodeCatalog.GetDisplayName(symbology);
    }
}
