/*
 * Renders one barcode object as a WPF element. OnRender resolves the data and asks the encoder for
 * a module matrix. It then splits the element into a barcode band and a text band, and
 * CalculateBarcodeLayout picks one module size and origin that every draw method shares through a
 * BarcodeLayout value. One-dimensional symbols are drawn from a single matrix row; two-dimensional
 * symbols are drawn row by row as merged dark runs. Readable text is drawn one glyph at a time
 * with configurable spacing, either as retail digit groups placed by module offsets or as one
 * aligned line. Every failure path paints an error box instead of partial output, and all lengths
 * are millimetres multiplied by _effectiveScale to give device-independent units.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TalviRen.App.Services.Images;
using TalviRen.Barcode;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls;

/// <summary>
/// A render-only element: it takes no mouse hits, so input reaches whatever lies beneath it, and
/// all drawing happens in OnRender from the current object state.
/// </summary>
internal sealed class BarcodeVisual : FrameworkElement
{
    private const double PointsPerInch = 72d;
    private const double MillimetersPerInch = 25.4d;

    private readonly BarcodeObject _barcodeObject;
    private readonly IBarcodeEncoder _barcodeEncoder;
    /// <summary>
    /// Device-independent units per millimetre. The constructor keeps it strictly positive, so
    /// mm-to-DIP products never collapse to zero and the dot conversion has a nonzero divisor.
    /// </summary>
    private readonly double _effectiveScale;
    /// <summary>
    /// Null unless positive. When set, module sizes snap to whole printer dots; when null,
    /// fixed-dot sizing falls back to 203 dpi.
    /// </summary>
    private readonly int? _targetDpi;
    /// <summary>
    /// Passed to data resolution and to GS1 readable-text formatting, so variable fields are filled
    /// from the current record.
    /// </summary>
    private readonly TalviRen.Core.Data.VariableDataRecordContext? _recordContext;


    public BarcodeVisual(BarcodeObject barcodeObject, IBarcodeEncoder barcodeEncoder, double effectiveScale, int? targetDpi = null, TalviRen.Core.Data.VariableDataRecordContext? recordContext = null)
    {
        _barcodeObject = barcodeObject ?? throw new ArgumentNullException(nameof(barcodeObject));
        _barcodeEncoder = barcodeEncoder ?? throw new ArgumentNullException(nameof(barcodeEncoder));
        // Clamps a zero or negative scale to a tiny positive value instead of throwing.
        _effectiveScale = Math.Max(0.0001d, effectiveScale);
        // Zero or negative DPI is treated as having no target printer.
        _targetDpi = targetDpi is > 0 ? targetDpi : null;
        _recordContext = recordContext;
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        UseLayoutRounding = false;
    }

    /// <summary>
    /// Draws in a fixed order: background, then bars, then the optional QR logo, then text. Each
    /// stage returns early into DrawError, so at most one error box is drawn and nothing else
    /// follows it.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        Rect visualBounds = new(0d, 0d, Math.Max(0d, ActualWidth), Math.Max(0d, ActualHeight));
        Brush backgroundBrush = CreateBrush(_barcodeObject.BackgroundColor, Brushes.White);
        Brush foregroundBrush = CreateBrush(_barcodeObject.ForegroundColor, Brushes.Black);
        // If the readable-text colour does not parse, the text takes the foreground brush, so it
        // matches the bars rather than defaulting to black.
        Brush textBrush = CreateBrush(_barcodeObject.HumanReadableColor, foregroundBrush);

        // The background is painted before the size check, so even a collapsed element gets a
        // rectangle, and the bars and any error box draw over it.
        drawingContext.DrawRectangle(backgroundBrush, null, visualBounds);

        if (visualBounds.Width <= 0d || visualBounds.Height <= 0d)
        {
            return;
        }

        string resolvedData = _barcodeObject.GetResolvedData(_recordContext);
        BarcodeEncodingRequest request = BarcodeEncodingRequest.FromObject(
            _barcodeObject,
            resolvedData);
        BarcodeEncodingResult encodingResult = _barcodeEncoder.Encode(request);
        // A successful result with no matrix is handled the same way as an encoder failure.
        if (!encodingResult.IsSuccess || encodingResult.Matrix is null)
        {
            DrawError(drawingContext, visualBounds, encodingResult.ErrorMessage ?? "The barcode data is invalid.");
            return;
        }

        BarcodeCapabilities capabilities = BarcodeCatalog.Get(_barcodeObject.Symbology);
        string humanReadableText = GetHumanReadableText(_barcodeObject, resolvedData, _recordContext);
        // Text is shown only when it is enabled and there is something to print; an empty custom
        // text hides the band entirely.
        bool showText = _barcodeObject.ShowHumanReadableText && !string.IsNullOrEmpty(humanReadableText);
        bool interleaveGuardBarsWithReadableText = ShouldInterleaveGuardBarsWithReadableText(_barcodeObject, showText);
        double humanReadableFontSize = ConvertPointsToScaledDips(_barcodeObject.HumanReadableFontSize);
        // The text band never takes more than 42 percent of the height. For example, a 20-DIP-tall
        // element with a 12-DIP measured line gets an 8.4-DIP text band.
        double textHeight = showText
            ? Math.Min(visualBounds.Height * 0.42d, MeasureHumanReadableLineHeight(humanReadableFontSize, textBrush))
            : 0d;
        double textGap = showText ? Math.Max(0d, _barcodeObject.HumanReadableGapMm * _effectiveScale) : 0d;
        // Requires the text band plus the gap to leave some height for bars; otherwise the bar
        // band would be zero or negative.
        if (textHeight + textGap >= visualBounds.Height)
        {
            DrawError(drawingContext, visualBounds, "The object is too small for the barcode and readable text.");
            return;
        }

        Rect barcodeArea;
        Rect textArea = Rect.Empty;
        // Splits the element into bands. With text above, the order is text, gap, bars; otherwise
        // it is bars, gap, text. The bar band's height is clamped at zero.
        if (!showText)
        {
            barcodeArea = visualBounds;
        }
        else if (_barcodeObject.HumanReadablePosition == BarcodeHumanReadablePosition.Above)
        {
            textArea = new Rect(visualBounds.Left, visualBounds.Top, visualBounds.Width, textHeight);
            barcodeArea = new Rect(
                visualBounds.Left,
                visualBounds.Top + textHeight + textGap,
                visualBounds.Width,
                Math.Max(0d, visualBounds.Height - textHeight - textGap));
        }
        else
        {
            barcodeArea = new Rect(
                visualBounds.Left,
                visualBounds.Top,
                visualBounds.Width,
                Math.Max(0d, visualBounds.Height - textHeight - textGap));
            textArea = new Rect(
                visualBounds.Left,
                barcodeArea.Bottom + textGap,
                visualBounds.Width,
                textHeight);
        }

        // The layout is calculated against the bar band only, so quiet zones and centring never
        // intrude into the text band.
        BarcodeLayout layout = CalculateBarcodeLayout(encodingResult.Matrix, capabilities, barcodeArea);
        if (!layout.IsValid)
        {
            DrawError(drawingContext, visualBounds, layout.ErrorMessage ?? "The barcode object is too small.");
            return;
        }

        if (capabilities.IsTwoDimensional)
        {
            DrawTwoDimensionalMatrix(
                drawingContext,
                encodingResult.Matrix,
                foregroundBrush,
                layout.MatrixOriginX,
                layout.MatrixOriginY,
                layout.ModuleSize);
        }
        else
        {
            // For one-dimensional symbols the bar height is the whole bar band. Passing the
            // element bottom lets extended guard bars grow down into a text band below.
            DrawOneDimensionalMatrix(
                drawingContext,
                encodingResult.Matrix,
                foregroundBrush,
                layout.MatrixOriginX,
                layout.MatrixOriginY,
                layout.ModuleSize,
                layout.RenderedMatrixHeight,
                interleaveGuardBarsWithReadableText,
                visualBounds.Bottom);
        }

        // The logo is drawn after the full matrix, so it covers modules rather than replacing them
        // in the encoded data.
        if (_barcodeObject.Symbology == BarcodeSymbology.QrCode && _barcodeObject.ShowQrLogo && _barcodeObject.HasQrLogoData)
        {
            DrawQrCenterLogo(drawingContext, encodingResult.Matrix, layout);
        }

        // Text is placed relative to the rendered barcode bounds (quiet zones included), which is
        // why it waits until layout has succeeded.
        if (showText)
        {
            DrawHumanReadableText(
                drawingContext,
                textBrush,
                visualBounds,
                textArea,
                layout.RenderedBounds,
                humanReadableText,
                humanReadableFontSize);
        }
    }

    /// <summary>
    /// Chooses the module size and origin. The quiet zone is added on the left and right for all
    /// symbols, but on the top and bottom only for 2D symbols. For example, a 95-module-wide matrix
    /// with a 10-module quiet zone counts as 115 modules wide; in Fit mode inside a 230-DIP-wide
    /// area that gives a 2-DIP module.
    /// </summary>
    private BarcodeLayout CalculateBarcodeLayout(BarcodeMatrix matrix, BarcodeCapabilities capabilities, Rect barcodeArea)
    {
        int horizontalQuietZone = BarcodePrintSizingCalculator.GetQuietZoneModules(_barcodeObject, capabilities);
        int verticalQuietZone = capabilities.IsTwoDimensional ? horizontalQuietZone : 0;
        int renderedWidth = matrix.Width + (horizontalQuietZone * 2);
        int renderedHeight = matrix.Height + (verticalQuietZone * 2);

        double moduleSize;
        if (_barcodeObject.SizingMode == BarcodeSizingMode.FixedPrinterDots)
        {
            // Converts whole printer dots to millimetres and then to DIPs. For example, 2 dots at
            // 203 dpi is about 0.2502 mm, or about 1.001 DIP at 4 DIP/mm.
            int dpi = _targetDpi is > 0 ? _targetDpi.Value : 203;
            moduleSize = Math.Max(1, _barcodeObject.PrinterModuleDots) * MillimetersPerInch / dpi * _effectiveScale;
        }
        else if (_barcodeObject.SizingMode == BarcodeSizingMode.FixedModule)
        {
            // Fixed module width has a 0.01-DIP floor, so a zero or negative setting still gives a
            // drawable module.
            moduleSize = Math.Max(0.01d, _barcodeObject.ModuleWidthMm * _effectiveScale);
        }
        else if (capabilities.IsTwoDimensional)
        {
            // 2D fit takes the smaller of the two axis limits so modules stay square and the whole
            // symbol fits both ways.
            moduleSize = Math.Min(
                barcodeArea.Width / Math.Max(1, renderedWidth),
                barcodeArea.Height / Math.Max(1, renderedHeight));
        }
        else
        {
            // 1D fit depends on width only, because bars stretch to fill the band's height anyway.
            moduleSize = barcodeArea.Width / Math.Max(1, renderedWidth);
        }

        // Catches a zero-width area and any NaN or infinity from degenerate sizes before they
        // reach geometry.
        if (moduleSize <= 0d || double.IsNaN(moduleSize) || double.IsInfinity(moduleSize))
        {
            return BarcodeLayout.Invalid("The barcode object is too small.");
        }

        // Fixed-dot sizing is already a whole number of dots; the other modes are snapped here
        // only when a printer DPI is known.
        if (_targetDpi is > 0 && _barcodeObject.SizingMode != BarcodeSizingMode.FixedPrinterDots)
        {
            // Fit mode rounds down so the snapped barcode can never outgrow the area that produced
            // it; fixed module width rounds to the nearest dot.
            moduleSize = QuantizeModuleSizeForPrinter(moduleSize, _barcodeObject.SizingMode == BarcodeSizingMode.AutoFit);
            if (moduleSize <= 0d)
            {
                return BarcodeLayout.Invalid("The barcode module is smaller than one printer dot.");
            }
        }

        double renderedMatrixWidth = renderedWidth * moduleSize;
        // 1D bars always fill the band's height, so the fixed-size overflow check below can only
        // fail on width for them.
        double renderedMatrixHeight = capabilities.IsTwoDimensional
            ? renderedHeight * moduleSize
            : barcodeArea.Height;
        bool fixedSize = _barcodeObject.SizingMode is BarcodeSizingMode.FixedModule or BarcodeSizingMode.FixedPrinterDots;
        // Only fixed sizes can overflow, since Fit sizes were derived from the area. The 0.001
        // tolerance absorbs floating-point noise at an exact fit.
        if (fixedSize && (renderedMatrixWidth > barcodeArea.Width + 0.001d || renderedMatrixHeight > barcodeArea.Height + 0.001d))
        {
            return BarcodeLayout.Invalid("The selected module size does not fit inside the object.");
        }

        // Centres the symbol, quiet zones included. A snapped Fit size is usually smaller than the
        // area, and centring spreads the spare space evenly.
        double renderedLeft = barcodeArea.Left + ((barcodeArea.Width - renderedMatrixWidth) / 2d);
        double renderedTop = barcodeArea.Top + ((barcodeArea.Height - renderedMatrixHeight) / 2d);
        // The matrix origin skips the quiet zone, so matrix column 0 starts at the first data
        // module.
        double matrixOriginX = renderedLeft + (horizontalQuietZone * moduleSize);
        double matrixOriginY = renderedTop + (verticalQuietZone * moduleSize);
        // For 2D this is the data height without quiet zones; for 1D it is the full bar height
        // that the bar drawing uses.
        double renderedBarHeight = capabilities.IsTwoDimensional
            ? matrix.Height * moduleSize
            : renderedMatrixHeight;

        return BarcodeLayout.Valid(
            moduleSize,
            matrixOriginX,
            matrixOriginY,
            renderedBarHeight,
            new Rect(renderedLeft, renderedTop, renderedMatrixWidth, renderedMatrixHeight));
    }

    /// <summary>
    /// Converts a DIP module size back to printer dots, snaps it to a whole number, and converts it
    /// back. For example, at 4 DIP/mm and 203 dpi, 1.3 DIP is 0.325 mm, or about 2.597 dots. Floor
    /// gives 2 dots (about 1.001 DIP); rounding gives 3 dots (about 1.501 DIP).
    /// </summary>
    private double QuantizeModuleSizeForPrinter(double moduleSize, bool fitInside)
    {
        if (_targetDpi is null or <= 0 || _effectiveScale <= 0d)
        {
            return moduleSize;
        }

        double moduleDots = moduleSize / _effectiveScale * _targetDpi.Value / MillimetersPerInch;
        // The small epsilon keeps a value such as 2.9999999, produced by floating-point error,
        // from flooring to 2.
        int quantizedModuleDots = fitInside
            ? (int)Math.Floor(moduleDots + 0.000001d)
            : (int)Math.Round(moduleDots, MidpointRounding.AwayFromZero);
        // Returning zero signals that the caller must report the module as smaller than one dot.
        if (quantizedModuleDots < 1)
        {
            return 0d;
        }

        return quantizedModuleDots * MillimetersPerInch / _targetDpi.Value * _effectiveScale;
    }

    /// <summary>
    /// Draws only the middle matrix row, since every row of a linear symbol is the same. Guard
    /// extension is capped at 35 percent of the bar height.
    /// </summary>
    private void DrawOneDimensionalMatrix(
        DrawingContext drawingContext,
        BarcodeMatrix matrix,
        Brush foregroundBrush,
        double originX,
        double originY,
        double moduleWidth,
        double availableBarHeight,
        bool interleaveGuardBarsWithReadableText,
        double maximumBottom)
    {
        int sourceRow = matrix.Height / 2;
        BarcodeCapabilities capabilities = BarcodeCatalog.Get(_barcodeObject.Symbology);
        double guardExtension = capabilities.SupportsExtendedGuardBars && _barcodeObject.ExtendGuardBars
            ? Math.Clamp(_barcodeObject.GuardBarExtensionMm * _effectiveScale, 0d, Math.Max(0d, availableBarHeight * 0.35d))
            : 0d;
        // Two modes. When interleaving with text below, ordinary bars keep the full height and
        // guards extend downward, but never past the element bottom and never shorter than an
        // ordinary bar. Otherwise ordinary bars are shortened and guards keep the full height. For
        // example, with 40 DIP of bar height and a 6-DIP extension: interleaved, bars are 40 and
        // guards up to 46; otherwise, bars are 34 and guards 40.
        double normalBarHeight;
        double guardBarHeight;
        if (interleaveGuardBarsWithReadableText)
        {
            normalBarHeight = availableBarHeight;
            guardBarHeight = Math.Min(availableBarHeight + guardExtension, Math.Max(availableBarHeight, maximumBottom - originY));
        }
        else
        {
            normalBarHeight = Math.Max(0d, availableBarHeight - guardExtension);
            guardBarHeight = availableBarHeight;
        }

        // Without an extension all bars are the same height, so merged runs are drawn instead of
        // one rectangle per module.
        if (guardExtension <= 0d)
        {
            DrawOneDimensionalRuns(drawingContext, matrix, foregroundBrush, originX, originY, moduleWidth, availableBarHeight, sourceRow);
            return;
        }

        // With an extension, each dark module gets its own one-module rectangle, so a guard module
        // can differ in height from its neighbour.
        for (int index = 0; index < matrix.Width; index++)
        {
            if (!matrix.IsDark(index, sourceRow))
            {
                continue;
            }

            bool isGuard = IsGuardModule(_barcodeObject.Symbology, index, matrix.Width);
            drawingContext.DrawRectangle(
                foregroundBrush,
                null,
                new Rect(originX + (index * moduleWidth), originY, moduleWidth, isGuard ? guardBarHeight : normalBarHeight));
        }
    }

    /// <summary>
    /// Merges consecutive dark modules into one rectangle. For example, modules 3 to 5 dark give
    /// one rectangle starting at 3 module widths and 3 modules wide. This draws fewer shapes and
    /// leaves no hairline seams between adjacent modules.
    /// </summary>
    private static void DrawOneDimensionalRuns(
        DrawingContext drawingContext,
        BarcodeMatrix matrix,
        Brush foregroundBrush,
        double originX,
        double originY,
        double moduleWidth,
        double barHeight,
        int sourceRow)
    {
        int index = 0;
        while (index < matrix.Width)
        {
            if (!matrix.IsDark(index, sourceRow))
            {
                index++;
                continue;
            }

            // Scans forward to the first light module or the row end; index is then one past the
            // run, so the run width is index minus start.
            int start = index;
            while (index < matrix.Width && matrix.IsDark(index, sourceRow))
            {
                index++;
            }

            drawingContext.DrawRectangle(
                foregroundBrush,
                null,
                new Rect(originX + (start * moduleWidth), originY, (index - start) * moduleWidth, barHeight));
        }
    }

    /// <summary>
    /// Uses the same run merging as the linear case, applied to each row, with each row exactly one
    /// module tall.
    /// </summary>
    private static void DrawTwoDimensionalMatrix(
        DrawingContext drawingContext,
        BarcodeMatrix matrix,
        Brush foregroundBrush,
        double originX,
        double originY,
        double moduleSize)
    {
        for (int y = 0; y < matrix.Height; y++)
        {
            int x = 0;
            while (x < matrix.Width)
            {
                if (!matrix.IsDark(x, y))
                {
                    x++;
                    continue;
                }

                int start = x;
                while (x < matrix.Width && matrix.IsDark(x, y))
                {
                    x++;
                }

                drawingContext.DrawRectangle(
                    foregroundBrush,
                    null,
                    new Rect(originX + (start * moduleSize), originY + (y * moduleSize), (x - start) * moduleSize, moduleSize));
            }
        }
    }

    private void DrawQrCenterLogo(DrawingContext drawingContext, BarcodeMatrix matrix, BarcodeLayout layout)
    {
        // QR center logos are drawn as a visual overlay after the complete matrix.
        // Any overlap with matrix data reduces the remaining redundancy.
        ImageSource? logoImage = TryCreateQrLogoImage();
        if (logoImage is null || matrix.Width <= 0 || matrix.Height <= 0)
        {
            return;
        }

        // The logo is centred on the data area only; quiet zones are excluded because these sizes
        // come from matrix dimensions.
        double matrixWidth = matrix.Width * layout.ModuleSize;
        double matrixHeight = matrix.Height * layout.ModuleSize;
        // The requested percentage is clamped to 8–20 percent of the shorter data side. For
        // example, a 25-module matrix at 4 DIP per module is 100 DIP square, so 15 percent allows
        // at most a 15-DIP logo.
        double sizeFraction = Math.Clamp(_barcodeObject.QrLogoSizePercent, 8d, 20d) / 100d;
        double maxLogoDip = Math.Min(matrixWidth, matrixHeight) * sizeFraction;
        if (maxLogoDip <= 0d)
        {
            return;
        }

        double centerX = layout.MatrixOriginX + matrixWidth / 2d;
        double centerY = layout.MatrixOriginY + matrixHeight / 2d;
        double sourceWidth = Math.Max(1d, logoImage.Width);
        double sourceHeight = Math.Max(1d, logoImage.Height);
        // One scale for both axes preserves the aspect ratio. For example, a 200×100 image with a
        // 15-DIP limit scales by 0.075 to 15×7.5.
        double scale = Math.Min(maxLogoDip / sourceWidth, maxLogoDip / sourceHeight);
        double logoWidth = sourceWidth * scale;
        double logoHeight = sourceHeight * scale;
        Rect logoRect = new(centerX - logoWidth / 2d, centerY - logoHeight / 2d, logoWidth, logoHeight);

        if (_barcodeObject.QrLogoBackgroundEnabled)
        {
            // The backing plate extends at least one module, or 0.5 DIP, beyond the logo on every
            // side. It is always white, whatever the object's background colour.
            double padding = Math.Max(layout.ModuleSize, 0.5d);
            Rect background = new(
                logoRect.Left - padding,
                logoRect.Top - padding,
                logoRect.Width + (padding * 2d),
                logoRect.Height + (padding * 2d));
            double radius = Math.Max(layout.ModuleSize * 0.75d, 1d);
            drawingContext.DrawRoundedRectangle(Brushes.White, null, background, radius, radius);
        }

        drawingContext.DrawImage(logoImage, logoRect);
    }

    /// <summary>
    /// Bad base64 or image data gives null, and the logo is then silently skipped.
    /// </summary>
    private ImageSource? TryCreateQrLogoImage() =>
        EmbeddedImageSourceFactory.CreateBitmapSource(_barcodeObject.QrLogoDataBase64);

    /// <summary>
    /// Chooses between the retail digit-group layouts and a single aligned line. Retail layouts are
    /// used only in EncodedData mode, and only when the normalized text has exactly the full digit
    /// count for EAN-13, EAN-8 or UPC-A.
    /// </summary>
    private void DrawHumanReadableText(
        DrawingContext drawingContext,
        Brush foregroundBrush,
        Rect visualBounds,
        Rect textArea,
        Rect renderedBarcodeBounds,
        string text,
        double requestedFontSize)
    {
        if (textArea.IsEmpty || textArea.Height <= 0d || string.IsNullOrEmpty(text))
        {
            return;
        }

        // The plain-line text box is narrowed horizontally to the rendered barcode width, so
        // alignment is relative to the symbol rather than the whole element. If there is no
        // horizontal overlap, it falls back to the full text band.
        Rect textClipBounds = new(
            Math.Max(textArea.Left, renderedBarcodeBounds.Left),
            textArea.Top,
            Math.Min(textArea.Right, renderedBarcodeBounds.Right) - Math.Max(textArea.Left, renderedBarcodeBounds.Left),
            textArea.Height);
        if (textClipBounds.Width <= 0d)
        {
            textClipBounds = textArea;
        }

        // Retail digit groups are clipped to the barcode plus the text band, within the element.
        // This lets an EAN-13 leading digit or a UPC-A outer digit sit in the quiet zone and shift
        // vertically without being cut to its own small box.
        Rect renderClipBounds = renderedBarcodeBounds;
        renderClipBounds.Union(textArea);
        renderClipBounds.Intersect(visualBounds);
        if (renderClipBounds.IsEmpty)
        {
            renderClipBounds = visualBounds;
        }

        // Normalization may append a check digit, so data entered without one still qualifies for
        // the retail layout. The plain-line fallback below prints the original text unchanged.
        string normalizedText = NormalizeRetailText(_barcodeObject.Symbology, text);
        if (_barcodeObject.HumanReadableContentMode == BarcodeHumanReadableContentMode.EncodedData
            && _barcodeObject.Symbology == BarcodeSymbology.Ean13
            && normalizedText.Length == 13)
        {
            DrawEan13Text(
                drawingContext,
                foregroundBrush,
                textArea,
                renderedBarcodeBounds,
                renderClipBounds,
                normalizedText,
                requestedFontSize);
            return;
        }

        if (_barcodeObject.HumanReadableContentMode == BarcodeHumanReadableContentMode.EncodedData
            && _barcodeObject.Symbology == BarcodeSymbology.Ean8
            && normalizedText.Length == 8)
        {
            DrawEan8Text(
                drawingContext,
                foregroundBrush,
                textArea,
                renderedBarcodeBounds,
                renderClipBounds,
                normalizedText,
                requestedFontSize);
            return;
        }

        if (_barcodeObject.HumanReadableContentMode == BarcodeHumanReadableContentMode.EncodedData
            && _barcodeObject.Symbology == BarcodeSymbology.UpcA
            && normalizedText.Length == 12)
        {
            DrawUpcAText(
                drawingContext,
                foregroundBrush,
                textArea,
                renderedBarcodeBounds,
                renderClipBounds,
                normalizedText,
                requestedFontSize);
            return;
        }

        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            textClipBounds,
            text,
            requestedFontSize,
            _barcodeObject.HumanReadableAlignment,
            verticalOffset: 0d,
            clipBounds: null,
            fitToWidth: _barcodeObject.HumanReadableFitMode == BarcodeHumanReadableFitMode.AutoFit);
    }

    /// <summary>
    /// Module size is recovered from the rendered width as 95 modules plus two quiet zones. Each
    /// half holds six 7-module digits (42 modules): the left group starts after the 3-module start
    /// guard, and the right group starts at 50, after the 5-module centre guard. The first digit
    /// sits in the left quiet zone, right-aligned up to the configured gap before the start guard.
    /// For example, a 10-module quiet zone and 230 DIP of width give 2-DIP modules, so the left
    /// group spans 84 DIP starting 26 DIP from the left edge.
    /// </summary>
    private void DrawEan13Text(
        DrawingContext drawingContext,
        Brush foregroundBrush,
        Rect textArea,
        Rect renderedBarcodeBounds,
        Rect textClipBounds,
        string text,
        double fontSize)
    {
        int quietZone = BarcodePrintSizingCalculator.GetQuietZoneModules(_barcodeObject, BarcodeCatalog.Get(_barcodeObject.Symbology));
        double moduleSize = renderedBarcodeBounds.Width / Math.Max(1d, 95d + (quietZone * 2d));
        double barcodeContentLeft = renderedBarcodeBounds.Left + (quietZone * moduleSize);
        double leadingDigitOffset = _barcodeObject.EanLeadingDigitVerticalOffsetMm * _effectiveScale;
        double leadingDigitGuardGap = Math.Max(0d, _barcodeObject.EanLeadingDigitGuardGapMm * _effectiveScale);
        double leadingGuardLeft = barcodeContentLeft - leadingDigitGuardGap;
        Rect leadingDigitArea = new(
            renderedBarcodeBounds.Left,
            textArea.Top,
            Math.Max(0d, leadingGuardLeft - renderedBarcodeBounds.Left),
            textArea.Height);
        Rect leftArea = new(barcodeContentLeft + (3d * moduleSize), textArea.Top, 42d * moduleSize, textArea.Height);
        Rect rightArea = new(barcodeContentLeft + (50d * moduleSize), textArea.Top, 42d * moduleSize, textArea.Height);
        string leftDigits = text.Substring(1, 6);
        string rightDigits = text.Substring(7, 6);
        // In fit mode both halves share the smaller fitted size, so the two six-digit groups
        // always match; the leading digit reuses that size.
        double segmentFontSize = _barcodeObject.HumanReadableFitMode == BarcodeHumanReadableFitMode.AutoFit
            ? CalculateSharedFittedFontSize(foregroundBrush, fontSize, (leftDigits, leftArea), (rightDigits, rightArea))
            : Math.Max(0.1d, fontSize);

        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            leadingDigitArea,
            text[..1],
            segmentFontSize,
            TextHorizontalAlignment.Right,
            leadingDigitOffset,
            textClipBounds,
            fitToWidth: false);

        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            leftArea,
            leftDigits,
            segmentFontSize,
            TextHorizontalAlignment.Center,
            verticalOffset: 0d,
            textClipBounds,
            fitToWidth: false);
        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            rightArea,
            rightDigits,
            segmentFontSize,
            TextHorizontalAlignment.Center,
            verticalOffset: 0d,
            textClipBounds,
            fitToWidth: false);
    }

    /// <summary>
    /// Splits the 12 digits 1 + 5 + 5 + 1. The inner groups start at modules 10 and 50 and are 35
    /// modules wide, skipping the module space of the first and last digits next to the guards. The
    /// first digit goes in the left quiet zone, right-aligned, and the last digit goes in the right
    /// quiet zone, left-aligned. Both are separated from the guards by the same configured gap.
    /// </summary>
    private void DrawUpcAText(
        DrawingContext drawingContext,
        Brush foregroundBrush,
        Rect textArea,
        Rect renderedBarcodeBounds,
        Rect textClipBounds,
        string text,
        double fontSize)
    {
        int quietZone = BarcodePrintSizingCalculator.GetQuietZoneModules(_barcodeObject, BarcodeCatalog.Get(_barcodeObject.Symbology));
        double moduleSize = renderedBarcodeBounds.Width / Math.Max(1d, 95d + (quietZone * 2d));
        double barcodeContentLeft = renderedBarcodeBounds.Left + (quietZone * moduleSize);
        double trailingBarcodeLeft = barcodeContentLeft + (95d * moduleSize);
        // Unlike EAN-13, the outer digits here get no configurable vertical offset.
        double digitOffset = 0d;
        double leadingDigitGuardGap = Math.Max(0d, _barcodeObject.EanLeadingDigitGuardGapMm * _effectiveScale);
        double leadingGuardLeft = barcodeContentLeft - leadingDigitGuardGap;

        Rect leadingDigitArea = new(
            renderedBarcodeBounds.Left,
            textArea.Top,
            Math.Max(0d, leadingGuardLeft - renderedBarcodeBounds.Left),
            textArea.Height);
        Rect leftArea = new(barcodeContentLeft + (10d * moduleSize), textArea.Top, 35d * moduleSize, textArea.Height);
        Rect rightArea = new(barcodeContentLeft + (50d * moduleSize), textArea.Top, 35d * moduleSize, textArea.Height);
        // Runs from the configured gap after module 95 to the right edge of the rendered bounds;
        // if the gap eats the whole quiet zone, the width is clamped to zero and the digit is
        // skipped.
        Rect trailingDigitArea = new(
            trailingBarcodeLeft + leadingDigitGuardGap,
            textArea.Top,
            Math.Max(0d, renderedBarcodeBounds.Right - trailingBarcodeLeft - leadingDigitGuardGap),
            textArea.Height);

        string leftDigits = text.Substring(1, 5);
        string rightDigits = text.Substring(6, 5);
        double segmentFontSize = _barcodeObject.HumanReadableFitMode == BarcodeHumanReadableFitMode.AutoFit
            ? CalculateSharedFittedFontSize(foregroundBrush, fontSize, (leftDigits, leftArea), (rightDigits, rightArea))
            : Math.Max(0.1d, fontSize);

        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            leadingDigitArea,
            text[..1],
            segmentFontSize,
            TextHorizontalAlignment.Right,
            digitOffset,
            textClipBounds,
            fitToWidth: false);
        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            leftArea,
            leftDigits,
            segmentFontSize,
            TextHorizontalAlignment.Center,
            verticalOffset: 0d,
            textClipBounds,
            fitToWidth: false);
        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            rightArea,
            rightDigits,
            segmentFontSize,
            TextHorizontalAlignment.Center,
            verticalOffset: 0d,
            textClipBounds,
            fitToWidth: false);
        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            trailingDigitArea,
            text[^1..],
            segmentFontSize,
            TextHorizontalAlignment.Left,
            digitOffset,
            textClipBounds,
            fitToWidth: false);
    }

    /// <summary>
    /// EAN-8 has 67 modules and no digits outside the guards. Two four-digit groups, each 28
    /// modules wide, start after the 3-module start guard and after the centre guard ending at
    /// module 35.
    /// </summary>
    private void DrawEan8Text(
        DrawingContext drawingContext,
        Brush foregroundBrush,
        Rect textArea,
        Rect renderedBarcodeBounds,
        Rect textClipBounds,
        string text,
        double fontSize)
    {
        int quietZone = BarcodePrintSizingCalculator.GetQuietZoneModules(_barcodeObject, BarcodeCatalog.Get(_barcodeObject.Symbology));
        double moduleSize = renderedBarcodeBounds.Width / Math.Max(1d, 67d + (quietZone * 2d));
        double barcodeContentLeft = renderedBarcodeBounds.Left + (quietZone * moduleSize);
        Rect leftArea = new(barcodeContentLeft + (3d * moduleSize), textArea.Top, 28d * moduleSize, textArea.Height);
        Rect rightArea = new(barcodeContentLeft + (36d * moduleSize), textArea.Top, 28d * moduleSize, textArea.Height);
        string leftDigits = text[..4];
        string rightDigits = text[4..];
        double segmentFontSize = _barcodeObject.HumanReadableFitMode == BarcodeHumanReadableFitMode.AutoFit
            ? CalculateSharedFittedFontSize(foregroundBrush, fontSize, (leftDigits, leftArea), (rightDigits, rightArea))
            : Math.Max(0.1d, fontSize);
        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            leftArea,
            leftDigits,
            segmentFontSize,
            TextHorizontalAlignment.Center,
            verticalOffset: 0d,
            textClipBounds,
            fitToWidth: false);
        DrawSpacedText(
            drawingContext,
            foregroundBrush,
            rightArea,
            rightDigits,
            segmentFontSize,
            TextHorizontalAlignment.Center,
            verticalOffset: 0d,
            textClipBounds,
            fitToWidth: false);
    }

    /// <summary>
    /// Draws each character as its own FormattedText and advances by its width plus the spacing, so
    /// a negative spacing overlaps glyphs. A string wider than its box starts left of the box and
    /// is trimmed by the clip. The clip is pushed before drawing and popped at the end, so it never
    /// leaks into later drawing.
    /// </summary>
    private void DrawSpacedText(
        DrawingContext drawingContext,
        Brush foregroundBrush,
        Rect bounds,
        string text,
        double requestedFontSize,
        TextHorizontalAlignment alignment,
        double verticalOffset,
        Rect? clipBounds = null,
        bool fitToWidth = true)
    {
        if (string.IsNullOrEmpty(text) || bounds.Width <= 0d || bounds.Height <= 0d)
        {
            return;
        }

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Typeface typeface = CreateHumanReadableTypeface();
        double glyphSpacing = GetHumanReadableCharacterSpacing();
        double fontSize = fitToWidth
            ? CalculateFittedFontSize(text, bounds.Width, bounds.Height, requestedFontSize, typeface, foregroundBrush, pixelsPerDip, glyphSpacing)
            : Math.Max(0.1d, requestedFontSize);

        IReadOnlyList<FormattedText> glyphs = CreateGlyphs(text, typeface, fontSize, foregroundBrush, pixelsPerDip);
        double totalWidth = CalculateGlyphRunWidth(glyphs, glyphSpacing);

        // Any alignment other than Left or Right centres the text.
        double startX = alignment switch
        {
            TextHorizontalAlignment.Left => bounds.Left,
            TextHorizontalAlignment.Right => bounds.Right - totalWidth,
            _ => bounds.Left + ((bounds.Width - totalWidth) / 2d)
        };
        // The tallest glyph sets the line height used for vertical placement.
        double y = glyphs.Count == 0 ? 0d : glyphs.Max(glyph => glyph.Height);

        // With text below, glyphs hang from the top of the box; otherwise they sit on its bottom
        // edge, so the text hugs the bars either way. The vertical offset shifts both cases.
        double textTop = _barcodeObject.HumanReadablePosition == BarcodeHumanReadablePosition.Below
            ? bounds.Top + verticalOffset
            : bounds.Bottom - y + verticalOffset;

        Rect renderClipBounds = clipBounds is { IsEmpty: false } explicitClip ? explicitClip : bounds;
        drawingContext.PushClip(new RectangleGeometry(renderClipBounds));
        double x = startX;
        foreach (FormattedText glyph in glyphs)
        {
            drawingContext.DrawText(glyph, new Point(x, textTop));

            if (_barcodeObject.HumanReadableUnderline)
            {
                // The underline sits 1 DIP below each glyph's baseline and spans only that glyph's
                // advance, so spacing gaps stay un-underlined. Its thickness is fontSize/14 with a
                // 0.75-DIP minimum.
                double underlineY = textTop + glyph.Baseline + 1d;
                drawingContext.DrawLine(new Pen(foregroundBrush, Math.Max(0.75d, fontSize / 14d)), new Point(x, underlineY), new Point(x + glyph.WidthIncludingTrailingWhitespace, underlineY));
            }

            x += glyph.WidthIncludingTrailingWhitespace + glyphSpacing;
        }

        drawingContext.Pop();
    }

    /// <summary>
    /// Returns the smallest size at which every segment fits. It never exceeds the request and
    /// never drops below 0.1; empty or zero-width segments are ignored.
    /// </summary>
    private double CalculateSharedFittedFontSize(
        Brush foregroundBrush,
        double requestedFontSize,
        params (string Text, Rect Bounds)[] segments)
    {
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Typeface typeface = CreateHumanReadableTypeface();
        double spacing = GetHumanReadableCharacterSpacing();
        double fittedSize = Math.Max(0.1d, requestedFontSize);
        foreach ((string text, Rect bounds) in segments)
        {
            if (string.IsNullOrEmpty(text) || bounds.Width <= 0d)
            {
                continue;
            }

            fittedSize = Math.Min(
                fittedSize,
                CalculateFittedFontSize(text, bounds.Width, bounds.Height, requestedFontSize, typeface, foregroundBrush, pixelsPerDip, spacing));
        }

        return Math.Max(0.1d, fittedSize);
    }

    /// <summary>
    /// Only ever shrinks the font, by 8 percent per step, until the glyph run fits both width and
    /// height, or until it hits the 0.1 floor, which ends the loop. For example, a requested 10
    /// that must be at most 8 goes 10, 9.2, 8.464, about 7.787.
    /// </summary>
    private static double CalculateFittedFontSize(
        string text,
        double availableWidth,
        double availableHeight,
        double requestedFontSize,
        Typeface typeface,
        Brush foregroundBrush,
        double pixelsPerDip,
        double spacing)
    {
        double fontSize = Math.Max(0.1d, requestedFontSize);
        while (true)
        {
            IReadOnlyList<FormattedText> glyphs = CreateGlyphs(text, typeface, fontSize, foregroundBrush, pixelsPerDip);
            double width = CalculateGlyphRunWidth(glyphs, spacing);
            double height = glyphs.Count == 0 ? 0d : glyphs.Max(glyph => glyph.Height);
            bool fitsWidth = width <= availableWidth + 0.001d;
            bool fitsHeight = height <= availableHeight + 0.001d;
            if ((fitsWidth && fitsHeight) || fontSize <= 0.101d)
            {
                return fontSize;
            }

            fontSize = Math.Max(0.1d, fontSize * 0.92d);
        }
    }

    /// <summary>
    /// A blank family name falls back to Segoe UI; italic and bold map straight from the object's
    /// flags.
    /// </summary>
    private Typeface CreateHumanReadableTypeface()
    {
        return new Typeface(
            new FontFamily(string.IsNullOrWhiteSpace(_barcodeObject.HumanReadableFontFamily) ? "Segoe UI" : _barcodeObject.HumanReadableFontFamily),
            _barcodeObject.HumanReadableItalic ? FontStyles.Italic : FontStyles.Normal,
            _barcodeObject.HumanReadableBold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
    }

    private double GetHumanReadableCharacterSpacing()
    {
        // Spacing is clamped to between −2 and 20 mm before scaling, so an extreme value cannot
        // collapse or scatter the glyphs.
        return Math.Clamp(_barcodeObject.HumanReadableCharacterSpacingMm, -2d, 20d) * _effectiveScale;
    }

    private static double CalculateGlyphRunWidth(IReadOnlyList<FormattedText> glyphs, double spacing)
    {
        // There are n−1 gaps for n glyphs. For example, six 5-DIP glyphs with 1-DIP spacing give
        // 35 DIP; an empty list gives 0.
        return glyphs.Sum(glyph => glyph.WidthIncludingTrailingWhitespace) + (Math.Max(0, glyphs.Count - 1) * spacing);
    }

    private static IReadOnlyList<FormattedText> CreateGlyphs(
        string text,
        Typeface typeface,
        double fontSize,
        Brush foregroundBrush,
        double pixelsPerDip)
    {
        // One FormattedText per character, all with the same typeface, size and current culture;
        // per-character objects are what let the spacing be applied between them.
        var glyphs = new List<FormattedText>(text.Length);
        foreach (char character in text)
        {
            glyphs.Add(new FormattedText(
                character.ToString(),
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                foregroundBrush,
                pixelsPerDip));
        }

        return glyphs;
    }

    /// <summary>
    /// Guards reach into the text band only for EAN-13, EAN-8 and UPC-A, with automatic text
    /// printed below and guard extension enabled. Any other combination shortens ordinary bars
    /// instead.
    /// </summary>
    private static bool ShouldInterleaveGuardBarsWithReadableText(BarcodeObject barcodeObject, bool showText)
    {
        return showText
            && barcodeObject.ExtendGuardBars
            && barcodeObject.HumanReadablePosition == BarcodeHumanReadablePosition.Below
            && barcodeObject.HumanReadableContentMode == BarcodeHumanReadableContentMode.EncodedData
            && barcodeObject.Symbology is BarcodeSymbology.Ean13 or BarcodeSymbology.Ean8 or BarcodeSymbology.UpcA;
    }

    /// <summary>
    /// Guard indices apply only when the matrix has the expected module count: start, centre and
    /// end guards for EAN-13 and UPC-A at 95 and EAN-8 at 67, and start and end guards for UPC-E at
    /// 51. Any other width returns false, so every bar is drawn at ordinary height.
    /// </summary>
    private static bool IsGuardModule(BarcodeSymbology symbology, int moduleIndex, int matrixWidth)
    {
        return symbology switch
        {
            BarcodeSymbology.Ean13 when matrixWidth == 95 => moduleIndex is >= 0 and <= 2 or >= 45 and <= 49 or >= 92 and <= 94,
            BarcodeSymbology.Ean8 when matrixWidth == 67 => moduleIndex is >= 0 and <= 2 or >= 31 and <= 35 or >= 64 and <= 66,
            BarcodeSymbology.UpcA when matrixWidth == 95 => moduleIndex is >= 0 and <= 2 or >= 45 and <= 49 or >= 92 and <= 94,
            BarcodeSymbology.UpcE when matrixWidth == 51 => moduleIndex is >= 0 and <= 2 or >= 45 and <= 50,
            _ => false
        };
    }

    /// <summary>
    /// Appends a check digit only when the data is all digits and exactly one digit short of the
    /// full length (12 for EAN-13, 7 for EAN-8, 11 for UPC-A, 7 for UPC-E). Anything else,
    /// including empty data, is returned unchanged.
    /// </summary>
    private static string NormalizeRetailText(BarcodeSymbology symbology, string data)
    {
        if (data.Any(character => character is < '0' or > '9'))
        {
            return data;
        }

        int length = symbology switch
        {
            BarcodeSymbology.Ean13 => 12,
            BarcodeSymbology.Ean8 => 7,
            BarcodeSymbology.UpcA => 11,
            BarcodeSymbology.UpcE => 7,
            _ => -1
        };
        if (length < 0 || data.Length != length)
        {
            return data;
        }

        int checkDigit = symbology == BarcodeSymbology.UpcE
            ? BarcodeDataValidator.CalculateUpcECheckDigit(data)
            : CalculateModulo10CheckDigit(data);
        return data + checkDigit;
    }

    /// <summary>
    /// Weights alternate 3, 1, 3… starting from the rightmost digit. For example, "1234567" sums to
    /// 21+6+15+4+9+2+3 = 60, giving check digit 0. The outer modulo turns a result of 10 into 0.
    /// </summary>
    private static int CalculateModulo10CheckDigit(string data)
    {
        int sum = 0;
        int weightIndex = 0;
        for (int index = data.Length - 1; index >= 0; index--)
        {
            int value = data[index] - '0';
            sum += value * (weightIndex % 2 == 0 ? 3 : 1);
            weightIndex++;
        }

        return (10 - (sum % 10)) % 10;
    }

    /// <summary>
    /// Custom mode prints the custom text, or nothing when it is null. Structured GS1 data uses the
    /// object's own formatted text. Everything else prints the resolved data as encoded.
    /// </summary>
    private static string GetHumanReadableText(BarcodeObject barcodeObject, string resolvedData, TalviRen.Core.Data.VariableDataRecordContext? recordContext)
    {
        if (barcodeObject.HumanReadableContentMode == BarcodeHumanReadableContentMode.CustomText)
        {
            return barcodeObject.HumanReadableText ?? string.Empty;
        }

        if (barcodeObject.IsGs1 && barcodeObject.HasStructuredGs1Data)
        {
            return barcodeObject.GetHumanReadableText(recordContext);
        }

        return resolvedData;
    }

    private double ConvertPointsToScaledDips(double points)
    {
        // Points to millimetres, then to DIPs. For example, 10 pt is about 3.528 mm, or about
        // 14.11 DIP at 4 DIP/mm; the result never goes below 0.1.
        double millimeters = Math.Max(0d, points) * MillimetersPerInch / PointsPerInch;
        return Math.Max(0.1d, millimeters * _effectiveScale);
    }

    /// <summary>
    /// Measures a sample with digits, a capital and a descender, so the reserved band covers full
    /// line height, plus the underline thickness when underlining is on.
    /// </summary>
    private double MeasureHumanReadableLineHeight(double fontSizeDips, Brush foregroundBrush)
    {
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var measurement = new FormattedText(
            "0123456789Ag",
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            CreateHumanReadableTypeface(),
            Math.Max(0.1d, fontSizeDips),
            foregroundBrush,
            pixelsPerDip);
        double underlineHeight = _barcodeObject.HumanReadableUnderline
            ? Math.Max(0.5d, fontSizeDips / 14d)
            : 0d;
        return Math.Max(0.1d, measurement.Height + underlineHeight);
    }

    /// <summary>
    /// The frame is inset by half a DIP, so the 1-DIP pen stroke lies fully inside the element. The
    /// font size scales with height between 8 and 12. Text is clamped to the box minus margins and
    /// trimmed with an ellipsis when it does not fit.
    /// </summary>
    private void DrawError(DrawingContext drawingContext, Rect bounds, string message)
    {
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(176, 0, 32)), 1d);
        drawingContext.DrawRectangle(
            new SolidColorBrush(Color.FromRgb(255, 240, 242)),
            pen,
            new Rect(0.5d, 0.5d, Math.Max(0d, bounds.Width - 1d), Math.Max(0d, bounds.Height - 1d)));

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var text = new FormattedText(
            "BARCODE INVALID\n" + message,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            Math.Max(8d, Math.Min(12d, bounds.Height / 5d)),
            new SolidColorBrush(Color.FromRgb(176, 0, 32)),
            pixelsPerDip)
        {
            TextAlignment = TextAlignment.Center,
            MaxTextWidth = Math.Max(1d, bounds.Width - 8d),
            MaxTextHeight = Math.Max(1d, bounds.Height - 8d),
            Trimming = TextTrimming.CharacterEllipsis
        };

        // The vertical position centres the text block but keeps at least a 4-DIP top margin when
        // the text is taller than the box.
        drawingContext.DrawText(
            text,
            new Point(bounds.Left + 4d, bounds.Top + Math.Max(4d, (bounds.Height - text.Height) / 2d)));
    }

    /// <summary>
    /// Parses a colour string into a solid brush; unparseable text, or a converted value that is
    /// not a Color, yields the caller's fallback brush.
    /// </summary>
    private static Brush CreateBrush(string colorText, Brush fallback)
    {
        try
        {
            object? converted = ColorConverter.ConvertFromString(colorText);
            if (converted is not Color color)
            {
                return fallback;
            }

            return new SolidColorBrush(color);
        }
        catch (FormatException)
        {
            return fallback;
        }
        catch (NotSupportedException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Carries CalculateBarcodeLayout's result to the draw methods. RenderedBounds includes quiet
    /// zones, while the origin points at the first data module. RenderedMatrixHeight holds the bar
    /// height for 1D and the data height for 2D.
    /// </summary>
    private readonly record struct BarcodeLayout(
        bool IsValid,
        string? ErrorMessage,
        double ModuleSize,
        double MatrixOriginX,
        double MatrixOriginY,
        double RenderedMatrixHeight,
        Rect RenderedBounds)
    {
        /// <summary>
        /// Only ErrorMessage is meaningful on an invalid layout; the sizes are zero and the bounds
        /// are Rect.Empty.
        /// </summary>
        public static BarcodeLayout Invalid(string errorMessage)
        {
            return new BarcodeLayout(false, errorMessage, 0d, 0d, 0d, 0d, Rect.Empty);
        }

        public static BarcodeLayout Valid(
            double moduleSize,
            double matrixOriginX,
            double matrixOriginY,
            double renderedMatrixHeight,
            Rect renderedBounds)
        {
            return new BarcodeLayout(true, null, moduleSize, matrixOriginX, matrixOriginY, renderedMatrixHeight, renderedBounds);
        }
    }
}
