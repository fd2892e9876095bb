/*
 * Turns a label document into a WPF element tree for printing or preview. The paper is a white
 * canvas sized from the sheet geometry, with one label visual placed at each grid slot in
 * row-major order. Each label is a shape-clipped host holding a canvas of its visible objects,
 * sorted by z-index. Each object is built by a per-type factory method and positioned by
 * multiplying its millimetre coordinates by the dips-per-millimetre scale. Text, barcodes and
 * lines rotate only in right-angle steps, laid out in an unrotated box whose sides swap at 90 and
 * 270 degrees. Shrink-to-fit text gets its font size from a binary search over off-screen
 * measurements, and variable-data records flow through to text resolution and barcodes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TalviRen.App.Views.Controls;
using TalviRen.Barcode;
using TalviRen.Core.Configuration;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using TalviRen.Core.Printing;
using PrintUnitConverter = TalviRen.Core.Printing.PrintUnitConverter;

namespace TalviRen.App.Services.Printing;

/// <summary>
/// Has no mutable state beyond the injected encoder, so one instance can build any number of
/// sheets; every element it returns is newly created per call.
/// </summary>
internal sealed class LabelSheetVisualFactory
{
    /// <summary>
    /// WPF device-independent pixels per inch; with PointsPerInch this converts font sizes given in
    /// points into dips.
    /// </summary>
    private const double DipsPerInch = 96.0;
    private const double PointsPerInch = 72.0;
    /// <summary>
    /// Font sizes are in points, and the preferred and minimum sizes of a text object are both
    /// clamped into this range before any measuring.
    /// </summary>
    private const double MinimumTextFontSize = 1.0;
    private const double MaximumTextFontSize = 500.0;
    /// <summary>
    /// Total padding around text, half on each side: MeasureText subtracts the full amount from the
    /// available box, and the rendered TextBlock gets half as a margin on every edge, so
    /// measurement and drawing use the same inner area.
    /// </summary>
    private const double TextVisualPaddingDips = 2.0;
    /// <summary>
    /// Slack added to the available width and height when deciding whether text fits, so measured
    /// sizes a fraction of a dip over the box still count as fitting.
    /// </summary>
    private const double TextFitToleranceDips = 0.75;

    /// <summary>
    /// Shared by every barcode visual this factory creates.
    /// </summary>
    private readonly IBarcodeEncoder _barcodeEncoder;

    /// <summary>
    /// Every millimetre value in the document (paper, slots, objects, stroke thicknesses, radii) is
    /// multiplied by this to get dips; for example a 25 mm offset becomes 25 times this factor.
    /// </summary>
    private double Scale
        => PrintUnitConverter.DipsPerMillimeter;

    public LabelSheetVisualFactory(IBarcodeEncoder barcodeEncoder)
    {
        // Fails at construction, so CreateBarcodeVisual never has to handle a missing encoder.
        _barcodeEncoder = barcodeEncoder ?? throw new ArgumentNullException(nameof(barcodeEncoder));
    }

    public FrameworkElement CreateSheet(
        LabelDocument document,
        int targetDpi,
        bool showPaperEdge)
    {
        // Renders every slot with no record context, so text and barcodes get no record data.
        return CreateSheet(
            document,
            targetDpi,
            showPaperEdge,
            null);
    }

    public FrameworkElement CreateSheet(
    LabelDocument document,
    int targetDpi,
    bool showPaperEdge,
    VariableDataRecordContext? recordContext)
    {
        // Fills every configured slot, because a null cap falls back to the geometry's total slot
        // count.
        return CreateSheet(
                document,
                targetDpi,
                showPaperEdge,
                recordContext,
                null);
    }

    /// <summary>
    /// Every filled slot gets the same record context, so all labels on this sheet are identical;
    /// CreateVariableDataSheet is the path that gives each slot its own record.
    /// </summary>
    public FrameworkElement CreateSheet(
    LabelDocument document,
    int targetDpi,
    bool showPaperEdge,
    VariableDataRecordContext? recordContext,
    int? maximumLabelSlots)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The geometry supplies the design paper size, the grid dimensions, the slot count and
        // each slot's top-left corner, all in millimetres.
        var geometry = LabelSheetGeometryCalculator.Calculate(document.Paper, document.Layout);

        // The one-dip floor keeps the canvas from being sized zero or negative when the paper size
        // is zero or negative.
        var sheetWidth = Math.Max(
            1.0,
            geometry.DesignPaperWidthMm * Scale);

        var sheetHeight = Math.Max(
            1.0,
            geometry.DesignPaperHeightMm * Scale);

        // ClipToBounds cuts off any label or object that reaches past the paper edge; layout
        // rounding and pixel snapping are off so millimetre positions are kept at fractional-dip
        // precision.
        var sheet = new Canvas
        {
            Width = sheetWidth,
            Height = sheetHeight,
            Background = Brushes.White,
            ClipToBounds = true,
            SnapsToDevicePixels = false,
            UseLayoutRounding = false
        };

        // The optional gray border is added first, so labels added later draw over it.
        if (showPaperEdge)
        {
            var paperEdge = new Rectangle
            {
                Width = sheetWidth,
                Height = sheetHeight,
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(
                    Color.FromRgb(
                        140,
                        140,
                        140)),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };

            sheet.Children.Add(paperEdge);
        }

        var rows = geometry.Rows;
        var columns = geometry.Columns;
        var configuredSlots = geometry.TotalSlots;
        // Caps the slot count to 0..total slots: null means all, a negative cap draws no labels,
        // and a cap above the total is ignored. With a 3×4 grid and a cap of 6, the whole first
        // row and the first two slots of the second row are filled.
        var visibleSlotCount = Math.Clamp(
            maximumLabelSlots ?? configuredSlots,
            0,
            configuredSlots);

        // Counts labels placed so far; slots are consumed row by row, left to right.
        var visualIndex = 0;

        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Returns as soon as the cap is reached, leaving the remaining slots blank instead
                // of finishing the loops.
                if (visualIndex >= visibleSlotCount)
                {
                    return sheet;
                }

                // A full label tree is built for each slot rather than shared, because a WPF
                // element can have only one parent.
                var label = CreateLabel(
                    document,
                    targetDpi,
                    recordContext);

                // The slot's millimetre offset is scaled to dips and used as the label's canvas
                // position.
                var slot = geometry.GetSlot(
                    row,
                    column);

                Canvas.SetLeft(
                    label,
                    slot.LeftMm * Scale);

                Canvas.SetTop(
                    label,
                    slot.TopMm * Scale);

                sheet.Children.Add(label);
                visualIndex++;
            }
        }

        return sheet;
    }

    /// <summary>
    /// Places one label per record in row-major slot order. With 12 slots and 5 records, the first
    /// 5 slots are filled and the rest are left blank; records beyond the slot count are never
    /// drawn. An empty list yields only the paper, with its border if requested.
    /// </summary>
    public FrameworkElement CreateVariableDataSheet(
        LabelDocument document,
        int targetDpi,
        bool showPaperEdge,
        IReadOnlyList<VariableDataRecordContext> recordContexts)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(recordContexts);

        var geometry = LabelSheetGeometryCalculator.Calculate(
            document.Paper,
            document.Layout);

        var sheetWidth = Math.Max(
            1.0,
            geometry.DesignPaperWidthMm * Scale);

        var sheetHeight = Math.Max(
            1.0,
            geometry.DesignPaperHeightMm * Scale);

        var sheet = new Canvas
        {
            Width = sheetWidth,
            Height = sheetHeight,
            Background = Brushes.White,
            ClipToBounds = true,
            SnapsToDevicePixels = false,
            UseLayoutRounding = false
        };

        if (showPaperEdge)
        {
            var paperEdge = new Rectangle
            {
                Width = sheetWidth,
                Height = sheetHeight,
                Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };

            sheet.Children.Add(paperEdge);
        }

        var rows = geometry.Rows;
        var columns = geometry.Columns;

        // Acts as both the slot counter and the index into recordContexts.
        var recordIndex = 0;

        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Stops when the records run out, so a short list leaves the later slots empty.
                if (recordIndex >= recordContexts.Count)
                {
                    return sheet;
                }

                // Each slot gets its own record, so text and barcodes resolve to that record's
                // values.
                var label = CreateLabel(
                    document,
                    targetDpi,
                    recordContexts[recordIndex]);

                var slot = geometry.GetSlot(
                    row,
                    column);

                Canvas.SetLeft(
                    label,
                    slot.LeftMm * Scale);

                Canvas.SetTop(
                    label,
                    slot.TopMm * Scale);

                sheet.Children.Add(label);
                recordIndex++;
            }
        }

        return sheet;
    }

    private FrameworkElement CreateLabel(
        LabelDocument document,
        int targetDpi,
        VariableDataRecordContext? recordContext)
    {
        // Every label on a sheet has the template size from the layout, floored at one dip like
        // the sheet.
        var labelWidth = Math.Max(
            1.0,
            document.Layout.TemplateWidth * Scale);

        var labelHeight = Math.Max(
            1.0,
            document.Layout.TemplateHeight * Scale);

        // The host clips its contents to the label shape (rounded rectangle, circle or plain
        // rectangle), so objects that stick out past a curved edge are cut off.
        var labelHost = new Grid
        {
            Width = labelWidth,
            Height = labelHeight,
            Background = Brushes.Transparent,
            Clip = CreateLabelClipGeometry(
                document.Shape,
                labelWidth,
                labelHeight),
            ClipToBounds = true,
            IsHitTestVisible = false
        };

        // The object canvas also clips to the label's rectangular bounds, beneath the host's shape
        // clip.
        var objectCanvas = new Canvas
        {
            Width = labelWidth,
            Height = labelHeight,
            Background = Brushes.Transparent,
            ClipToBounds = true,
            IsHitTestVisible = false
        };

        // Hidden objects are skipped entirely. OrderBy is stable, so objects with equal ZIndex
        // keep their document order when added to the canvas.
        var renderableObjects = document.Objects
            .Where(item => item.IsVisible)
            .OrderBy(item => item.ZIndex);

        foreach (var labelObject in renderableObjects)
        {
            var visual = CreateObjectVisual(
                labelObject,
                targetDpi,
                recordContext);

            if (visual == null)
            {
                continue;
            }

            // The factory methods leave sizing to this step: the object's millimetre box is scaled
            // and negative sizes are clamped to zero.
            visual.Width = Math.Max(
                0,
                labelObject.Width * Scale);

            visual.Height = Math.Max(
                0,
                labelObject.Height * Scale);

            Canvas.SetLeft(
                visual,
                labelObject.X * Scale);

            Canvas.SetTop(
                visual,
                labelObject.Y * Scale);

            // Sets the panel z-order explicitly as well as adding children in sorted order, so
            // stacking follows ZIndex.
            Panel.SetZIndex(
                visual,
                labelObject.ZIndex);

            objectCanvas.Children.Add(visual);
        }

        // Objects are added before the outline, and the outline then gets the highest z-index, so
        // it is always drawn over every object.
        labelHost.Children.Add(objectCanvas);

        // The outline uses the same shape and size as the clip geometry, so its stroke follows the
        // clipped edge.
        if (document.Shape.PrintOutline)
        {
            var outline = CreateLabelOutline(
                document.Shape,
                labelWidth,
                labelHeight);

            Panel.SetZIndex(
                outline,
                int.MaxValue);

            labelHost.Children.Add(outline);
        }

        return labelHost;
    }

    private FrameworkElement? CreateObjectVisual(
        LabelObject labelObject,
        int targetDpi,
        VariableDataRecordContext? recordContext)
    {
        // Dispatches on the object's runtime type; any type without an arm yields null, and
        // CreateLabel then skips it without drawing.
        return labelObject switch
        {
            RectangleObject rectangleObject => CreateRectangleVisual(rectangleObject),
            TextObject textObject => CreateTextVisual(textObject, recordContext),
            BarcodeObject barcodeObject => CreateBarcodeVisual(barcodeObject, targetDpi, recordContext),
            LineObject lineObject => CreateLineVisual(lineObject),
            EllipseObject ellipseObject => CreateEllipseVisual(ellipseObject),
            ImageObject imageObject => CreateImageVisual(imageObject),
            _ => null
        };
    }

    /// <summary>
    /// Fill defaults to transparent and stroke to black when the colour is blank or cannot be
    /// parsed; the ellipse's size comes from CreateLabel.
    /// </summary>
    private FrameworkElement CreateEllipseVisual(EllipseObject ellipseObject)
    {
        return new Ellipse
        {
            Fill = CreateBrush(ellipseObject.FillColor, Brushes.Transparent),
            Stroke = CreateBrush(ellipseObject.StrokeColor, Brushes.Black),
            StrokeThickness = Math.Max(0, ellipseObject.StrokeThickness * Scale),
            StrokeDashArray = CreateLineDashArray(ellipseObject.LineStyle),
            SnapsToDevicePixels = false,
            IsHitTestVisible = false
        };
    }

    private FrameworkElement CreateImageVisual(ImageObject imageObject)
    {
        // Image loading and drawing are delegated to ImageObjectVisual, with the placeholder
        // turned off for output.
        return new ImageObjectVisual(
            imageObject,
            showMissingImagePlaceholder: false);
    }

    private FrameworkElement CreateLineVisual(LineObject lineObject)
    {
        // Rotation is snapped to 0, 90, 180 or 270; for example 100 degrees becomes 90.
        var normalizedRotation = NormalizeRightAngle(lineObject.Rotation);

        // At 90 or 270 degrees the stored box is the rotated footprint, so the line is drawn in an
        // unrotated box with width and height swapped. For a box stored as 2 mm wide by 40 mm tall
        // at 90 degrees, the line is drawn 40 mm long in a 40 by 2 mm canvas, which the rotation
        // turns back into 2 by 40.
        var swapDimensions =
            normalizedRotation == 90 ||
            normalizedRotation == 270;

        var unrotatedWidth = Math.Max(
            0,
            (swapDimensions ? lineObject.Height : lineObject.Width) * Scale);

        var unrotatedHeight = Math.Max(
            0,
            (swapDimensions ? lineObject.Width : lineObject.Height) * Scale);

        // The host is sized by CreateLabel to the object's box and does not clip, so a stroke
        // thicker than a thin box is not cut off.
        var rotationHost = new Grid
        {
            Background = Brushes.Transparent,
            ClipToBounds = false,
            IsHitTestVisible = false
        };

        // LayoutTransform, unlike RenderTransform, makes the grid measure and centre the rotated
        // bounds, so the rotated canvas lands exactly over the host's box.
        var canvas = new Canvas
        {
            Width = unrotatedWidth,
            Height = unrotatedHeight,
            Background = Brushes.Transparent,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            LayoutTransform = AreEqual(normalizedRotation, 0)
                ? Transform.Identity
                : new RotateTransform(normalizedRotation)
        };

        // The line runs along the vertical centre of the unrotated box from edge to edge; flat
        // caps keep the stroke from reaching past the ends.
        var line = new Line
        {
            X1 = 0,
            Y1 = unrotatedHeight / 2.0,
            X2 = unrotatedWidth,
            Y2 = unrotatedHeight / 2.0,
            Stroke = CreateBrush(
                lineObject.StrokeColor,
                Brushes.Black),
            StrokeThickness = Math.Max(
                0.1,
                lineObject.StrokeThickness * Scale),
            StrokeStartLineCap = PenLineCap.Flat,
            StrokeEndLineCap = PenLineCap.Flat,
            SnapsToDevicePixels = false,
            IsHitTestVisible = false,
            StrokeDashArray = CreateLineDashArray(lineObject.LineStyle)
        };

        canvas.Children.Add(line);
        rotationHost.Children.Add(canvas);

        return rotationHost;
    }

    /// <summary>
    /// WPF measures dash and gap lengths in multiples of the stroke thickness, so Dash means 5
    /// thicknesses drawn and 3 skipped whatever the line width; null gives a solid stroke.
    /// </summary>
    private static DoubleCollection? CreateLineDashArray(LabelLineStyle lineStyle)
    {
        return lineStyle switch
        {
            LabelLineStyle.Dash => new DoubleCollection { 5, 3 },
            LabelLineStyle.Dot => new DoubleCollection { 1, 2 },
            LabelLineStyle.DashDot => new DoubleCollection { 5, 2, 1, 2 },
            _ => null
        };
    }

    /// <summary>
    /// A single uniform corner radius maps straight onto Rectangle's RadiusX and RadiusY;
    /// per-corner radii need a custom path geometry.
    /// </summary>
    private FrameworkElement CreateRectangleVisual(RectangleObject rectangleObject)
    {
        var fill = CreateBrush(
            rectangleObject.FillColor,
            Brushes.Transparent);

        var stroke = CreateBrush(
            rectangleObject.StrokeColor,
            Brushes.Black);

        var strokeThickness = Math.Max(
            0,
            rectangleObject.StrokeThickness * Scale);

        // In the uniform case, size comes from CreateLabel like any other visual.
        if (!rectangleObject.UseIndividualCornerRadii)
        {
            var radiusDips = Math.Max(
                0,
                rectangleObject.CornerRadius * Scale);

            return new Rectangle
            {
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = strokeThickness,
                RadiusX = radiusDips,
                RadiusY = radiusDips,
                IsHitTestVisible = false,
                SnapsToDevicePixels = false
            };
        }

        // The path needs an explicit size here because its geometry is built in absolute dips from
        // these same numbers.
        var width = Math.Max(
            0,
            rectangleObject.Width * Scale);

        var height = Math.Max(
            0,
            rectangleObject.Height * Scale);

        // The corner radii come from the object for its millimetre size and are then passed
        // through Scale with the same dips-per-millimetre factor as everything else, so they match
        // width and height.
        var radii = rectangleObject.GetNormalizedCornerRadii(
            rectangleObject.Width,
            rectangleObject.Height)
            .Scale(Scale);

        // Stretch None draws the geometry at its own coordinates instead of stretching its bounds
        // to fill the element.
        var path = new System.Windows.Shapes.Path
        {
            Width = width,
            Height = height,
            Stretch = System.Windows.Media.Stretch.None,
            Data = CreateIndependentCornerGeometry(width, height, radii),
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = strokeThickness,
            IsHitTestVisible = false,
            SnapsToDevicePixels = false
        };

        return path;
    }

    /// <summary>
    /// Traces the outline clockwise starting just right of the top-left corner: top edge, top-right
    /// arc, right edge, bottom-right arc, bottom edge, bottom-left arc, left edge, then the
    /// top-left arc back to the start. Each corner's arc ends a radius's length away from the
    /// corner along the next edge.
    /// </summary>
    private static Geometry CreateIndependentCornerGeometry(
    double width,
    double height,
    RectangleCornerRadii radii)
    {
        var geometry = new StreamGeometry();

        using (var context = geometry.Open())
        {
            // Starting after the top-left radius lets the last arc close the figure exactly at the
            // start point.
            context.BeginFigure(
                new System.Windows.Point(radii.TopLeft, 0),
                isFilled: true,
                isClosed: true);

            context.LineTo(
                new System.Windows.Point(width - radii.TopRight, 0),
                isStroked: true,
                isSmoothJoin: false);

            // For a square corner with zero radius, the arc's end point equals the current point,
            // so it adds a zero-length segment.
            AddCornerArc(
                context,
                new System.Windows.Point(width, radii.TopRight),
                radii.TopRight);

            context.LineTo(
                new System.Windows.Point(width, height - radii.BottomRight),
                isStroked: true,
                isSmoothJoin: false);

            AddCornerArc(
                context,
                new System.Windows.Point(width - radii.BottomRight, height),
                radii.BottomRight);

            context.LineTo(
                new System.Windows.Point(radii.BottomLeft, height),
                isStroked: true,
                isSmoothJoin: false);

            AddCornerArc(
                context,
                new System.Windows.Point(0, height - radii.BottomLeft),
                radii.BottomLeft);

            context.LineTo(
                new System.Windows.Point(0, radii.TopLeft),
                isStroked: true,
                isSmoothJoin: false);

            AddCornerArc(
                context,
                new System.Windows.Point(radii.TopLeft, 0),
                radii.TopLeft);
        }

        // Freezing makes the geometry read-only, which lets WPF share it without tracking changes.
        geometry.Freeze();

        return geometry;
    }

    /// <summary>
    /// Radii at or below 0.0001 dips are treated as square corners and drawn as a straight segment
    /// instead of an arc with a degenerate size.
    /// </summary>
    private static void AddCornerArc(
        StreamGeometryContext context,
        System.Windows.Point endPoint,
        double radius)
    {
        if (radius <= 0.0001)
        {
            context.LineTo(
                endPoint,
                isStroked: true,
                isSmoothJoin: false);

            return;
        }

        // An equal-axis, small, clockwise arc between two points a radius apart in both directions
        // is a quarter circle that bulges outward, matching the clockwise trace of the outline.
        context.ArcTo(
            endPoint,
            new System.Windows.Size(radius, radius),
            rotationAngle: 0,
            isLargeArc: false,
            sweepDirection: SweepDirection.Clockwise,
            isStroked: true,
            isSmoothJoin: true);
    }

    /// <summary>
    /// Uses the same right-angle rotation scheme as lines, but the host clips, so barcode content
    /// never draws outside the object's box.
    /// </summary>
    private FrameworkElement CreateBarcodeVisual(
    BarcodeObject barcodeObject,
    int targetDpi,
    VariableDataRecordContext? recordContext)
    {
        var normalizedRotation =
            NormalizeRightAngle(barcodeObject.Rotation);

        var swapDimensions =
            normalizedRotation == 90 ||
            normalizedRotation == 270;

        // Swapped at 90 and 270 degrees so the rotated barcode exactly covers the stored box.
        var unrotatedWidth =
            Math.Max(
                0,
                (swapDimensions
                    ? barcodeObject.Height
                    : barcodeObject.Width) * Scale);

        var unrotatedHeight =
            Math.Max(
                0,
                (swapDimensions
                    ? barcodeObject.Width
                    : barcodeObject.Height) * Scale);

        var rotationHost = new Grid
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            IsHitTestVisible = false
        };

        // The barcode receives the scale, the target DPI and the record context, so what it
        // encodes and how it draws at print resolution are decided inside BarcodeVisual.
        var barcodeVisual =
            new BarcodeVisual(
                barcodeObject,
                _barcodeEncoder,
                effectiveScale: Scale,
                targetDpi: targetDpi,
                recordContext: recordContext)
            {
                Width = unrotatedWidth,
                Height = unrotatedHeight,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                LayoutTransform = AreEqual(normalizedRotation, 0)
                    ? Transform.Identity
                    : new RotateTransform(normalizedRotation)
            };

        rotationHost.Children.Add(barcodeVisual);

        return rotationHost;
    }

    /// <summary>
    /// Resolves the text, picks the font size, then builds rotation host → clip border → TextBlock,
    /// with an extra scaling grid between the last two when the horizontal scale is not 1.
    /// </summary>
    private FrameworkElement CreateTextVisual(
     TextObject textObject,
     VariableDataRecordContext? recordContext)
    {
        // The text for this record is resolved once and used for both the fit measurement and the
        // drawn TextBlock, so both see the same string.
        var text = textObject.GetResolvedText(recordContext);
        var layout = CalculateTextLayout(textObject, text);

        var normalizedRotation =
            NormalizeRightAngle(textObject.Rotation);

        var swapDimensions =
            normalizedRotation == 90 ||
            normalizedRotation == 270;

        // The border is sized in unrotated orientation, as for lines and barcodes;
        // GetTextContentSizeMillimeters applies the same swap, so the fit is measured in the same
        // box that is drawn.
        var unrotatedWidthDips =
            Math.Max(
                0,
                (swapDimensions ? textObject.Height : textObject.Width) * Scale);

        var unrotatedHeightDips =
            Math.Max(
                0,
                (swapDimensions ? textObject.Width : textObject.Height) * Scale);

        // Clamped to 0.1..4, with non-finite values treated as 1, so the division in the scaled
        // path can never be by zero.
        var horizontalScale =
            NormalizeTextHorizontalScale(
                textObject.HorizontalScale);

        var rotationHost = new Grid
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            IsHitTestVisible = false
        };

        // The border fixes the unrotated size and is the element that gets rotated; the outer grid
        // clips whatever spills past the stored box.
        var clipHost = new Border
        {
            Width = unrotatedWidthDips,
            Height = unrotatedHeightDips,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Background = Brushes.Transparent,
            LayoutTransform = AreEqual(normalizedRotation, 0)
                ? Transform.Identity
                : new RotateTransform(normalizedRotation)
        };

        // Font properties must match MeasureText's TextBlock exactly, or the chosen font size
        // would be judged against different glyphs than those drawn.
        var textBlock = new TextBlock
        {
            Text = text,
            FontFamily = CreateFontFamily(textObject.FontFamilyName),
            FontSize = Math.Max(1, ConvertPointsToDips(layout.EffectiveFontSize)),
            FontWeight = textObject.IsBold
                ? System.Windows.FontWeights.Bold
                : System.Windows.FontWeights.Normal,
            FontStyle = textObject.IsItalic
                ? System.Windows.FontStyles.Italic
                : System.Windows.FontStyles.Normal,
            TextDecorations = textObject.IsUnderline
                ? System.Windows.TextDecorations.Underline
                : null,
            Foreground = CreateBrush(
                textObject.TextColor,
                Brushes.Black),
            TextAlignment = textObject.HorizontalAlignment switch
            {
                TextHorizontalAlignment.Center => System.Windows.TextAlignment.Center,
                TextHorizontalAlignment.Right => System.Windows.TextAlignment.Right,
                _ => System.Windows.TextAlignment.Left
            },
            TextWrapping = textObject.Wrapping == TextWrappingMode.Wrap
                ? System.Windows.TextWrapping.Wrap
                : System.Windows.TextWrapping.NoWrap,
            TextTrimming =
                textObject.FitMode == TextFitMode.Fixed &&
                textObject.Wrapping == TextWrappingMode.NoWrap
                    ? System.Windows.TextTrimming.CharacterEllipsis
                    : System.Windows.TextTrimming.None,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = textObject.VerticalAlignment switch
            {
                TextVerticalAlignment.Center => System.Windows.VerticalAlignment.Center,
                TextVerticalAlignment.Bottom => System.Windows.VerticalAlignment.Bottom,
                _ => System.Windows.VerticalAlignment.Top
            },
            Margin = new Thickness(TextVisualPaddingDips / 2.0),
            IsHitTestVisible = false,
            SnapsToDevicePixels = false
        };

        // At a horizontal scale of 1, the TextBlock stretches inside the border and no scaling
        // grid is needed.
        if (AreEqual(horizontalScale, 1))
        {
            clipHost.Child = textBlock;

            rotationHost.Children.Add(clipHost);

            return rotationHost;
        }

        // The padding moves from the TextBlock to this grid, so the inner area is the same as in
        // the unscaled path.
        var scaleHost = new Grid
        {
            Margin = new Thickness(TextVisualPaddingDips / 2.0),
            ClipToBounds = false,
            Background = Brushes.Transparent
        };

        // The placed object dimensions remain unchanged. The text is laid out in
        // a logically wider space and then compressed horizontally to the right
        // width without changing the object's enclosing size.
        textBlock.Margin = new Thickness(0);
        // The TextBlock is widened by the inverse of the scale and the transform squeezes it back.
        // For an unrotated width of 30 dips at a scale of 0.5, 30 − 2 = 28 dips of space gives a
        // 56-dip TextBlock, drawn 28 dips wide. MeasureText wraps at the same logical width.
        textBlock.Width = Math.Max(
            0.1,
            Math.Max(
                0.1,
                unrotatedWidthDips - TextVisualPaddingDips) / horizontalScale);

        // With the TextBlock's width fixed, the element's own alignment places it within the
        // scaling grid whenever the squeezed result differs from the space, while TextAlignment
        // still aligns lines within it.
        textBlock.HorizontalAlignment =
            textObject.HorizontalAlignment switch
            {
                TextHorizontalAlignment.Center => System.Windows.HorizontalAlignment.Center,
                TextHorizontalAlignment.Right => System.Windows.HorizontalAlignment.Right,
                _ => System.Windows.HorizontalAlignment.Left
            };

        // A LayoutTransform rather than a RenderTransform, so the grid lays out the squeezed width
        // instead of the logical one.
        textBlock.LayoutTransform = new ScaleTransform(
            scaleX: horizontalScale,
            scaleY: 1.0);

        scaleHost.Children.Add(textBlock);
        clipHost.Child = scaleHost;

        rotationHost.Children.Add(clipHost);

        return rotationHost;
    }
    /// <summary>
    /// The preferred size is used unless the fit mode is ShrinkToFit and the text doesn't fit. In
    /// that case the result is the largest fitting size between the minimum and the preferred size,
    /// or the minimum if even that overflows.
    /// </summary>
    private TextLayoutInfo CalculateTextLayout(
     TextObject textObject,
     string resolvedText)
    {
        var (contentWidthMillimeters, contentHeightMillimeters) =
            GetTextContentSizeMillimeters(textObject);

        // Guarantees 1 ≤ preferred ≤ 500 points, which also bounds the search range below.
        var preferredFontSize = Math.Clamp(
            textObject.FontSize,
            MinimumTextFontSize,
            MaximumTextFontSize);

        var effectiveFontSize = preferredFontSize;

        var measurement = MeasureText(
            textObject,
            resolvedText,
            preferredFontSize,
            contentWidthMillimeters,
            contentHeightMillimeters);

        // Any fit mode other than ShrinkToFit keeps the preferred size even when the text
        // overflows.
        if (textObject.FitMode == TextFitMode.ShrinkToFit &&
            !measurement.Fits)
        {
            // The minimum is clamped between 1 and the preferred size, so a minimum set above the
            // preferred size collapses to it.
            var minimumFontSize = Math.Clamp(
                textObject.MinimumFontSize,
                MinimumTextFontSize,
                preferredFontSize);

            var minimumMeasurement = MeasureText(
                textObject,
                resolvedText,
                minimumFontSize,
                contentWidthMillimeters,
                contentHeightMillimeters);

            // If the smallest allowed size still overflows, searching cannot help, so that size is
            // used and the text is left overflowing.
            if (!minimumMeasurement.Fits)
            {
                effectiveFontSize = minimumFontSize;
                measurement = minimumMeasurement;
            }
            else
            {
                // Invariant for the search: lowerFontSize always fits and upperFontSize is known
                // not to fit, since the preferred size has already failed.
                var lowerFontSize = minimumFontSize;
                var upperFontSize = preferredFontSize;
                var lowerMeasurement = minimumMeasurement;

                // Each step halves the interval, so 18 steps narrow it to 1/262144 of its width.
                // From 6 to 24 pt that is about 0.00007 pt, far below any visible difference.
                const int iterationCount = 18;

                for (var iteration = 0;
                     iteration < iterationCount;
                     iteration++)
                {
                    var candidateFontSize =
                        (lowerFontSize + upperFontSize) / 2.0;

                    var candidateMeasurement = MeasureText(
                        textObject,
                        resolvedText,
                        candidateFontSize,
                        contentWidthMillimeters,
                        contentHeightMillimeters);

                    if (candidateMeasurement.Fits)
                    {
                        lowerFontSize = candidateFontSize;
                        lowerMeasurement = candidateMeasurement;
                    }
                    else
                    {
                        upperFontSize = candidateFontSize;
                    }
                }

                // The lower bound is the largest size proven to fit, so the chosen font never
                // overflows at the end of the search.
                effectiveFontSize = lowerFontSize;
                measurement = lowerMeasurement;
            }
        }

        return new TextLayoutInfo(
            EffectiveFontSize: effectiveFontSize,
            IsOverflowing: !measurement.Fits);
    }

    /// <summary>
    /// Lays out an off-screen TextBlock at the given point size and reports whether its size, after
    /// horizontal scaling, falls within the object's content box minus padding, plus the tolerance.
    /// </summary>
    private static TextMeasurement MeasureText(
        TextObject textObject,
        string resolvedText,
        double fontSizePoints,
        double contentWidthMillimeters,
        double contentHeightMillimeters)
    {
        var dipsPerMillimeter =
            PrintUnitConverter.DipsPerMillimeter;

        var fontSizeDips =
            ConvertPointsToDips(fontSizePoints);

        // The content box minus total padding, floored at 0.1 dip so a tiny or zero-sized object
        // still has a positive measuring width.
        var availableWidthDips =
            Math.Max(
                0.1,
                (contentWidthMillimeters * dipsPerMillimeter) -
                TextVisualPaddingDips);

        var availableHeightDips =
            Math.Max(
                0.1,
                (contentHeightMillimeters * dipsPerMillimeter) -
                TextVisualPaddingDips);

        // Trimming is off so the full natural size of the text is measured, even where the drawn
        // copy would show an ellipsis.
        var textBlock = new TextBlock
        {
            Text = resolvedText,
            FontFamily = CreateFontFamily(textObject.FontFamilyName),
            FontSize = Math.Max(1, fontSizeDips),
            FontWeight = textObject.IsBold
                ? System.Windows.FontWeights.Bold
                : System.Windows.FontWeights.Normal,
            FontStyle = textObject.IsItalic
                ? System.Windows.FontStyles.Italic
                : System.Windows.FontStyles.Normal,
            TextDecorations = textObject.IsUnderline
                ? System.Windows.TextDecorations.Underline
                : null,
            TextWrapping = textObject.Wrapping == TextWrappingMode.Wrap
                ? System.Windows.TextWrapping.Wrap
                : System.Windows.TextWrapping.NoWrap,
            TextTrimming = System.Windows.TextTrimming.None
        };

        var horizontalScale =
            NormalizeTextHorizontalScale(
                textObject.HorizontalScale);

        // Text is laid out in the widened logical space the renderer uses; for example 28 dips
        // available at a scale of 0.5 gives 56 logical dips.
        var availableLogicalWidthDips =
            availableWidthDips / horizontalScale;

        // Wrapped text breaks lines at the logical width, so overflow shows up as extra height;
        // unwrapped text gets unlimited width so its full line length is measured.
        var measurementWidth =
            textObject.Wrapping == TextWrappingMode.Wrap
                ? availableLogicalWidthDips
                : double.PositiveInfinity;

        textBlock.Measure(
            new System.Windows.Size(
                measurementWidth,
                double.PositiveInfinity));

        var measuredWidthDips =
            textBlock.DesiredSize.Width;

        // Only the width is squeezed, so the height is compared unscaled. For example, a 60-dip
        // line at 0.5 scales to 30, which is over 28 + 0.75, so the text does not fit.
        var scaledWidthDips =
            measuredWidthDips * horizontalScale;

        var measuredHeightDips =
            textBlock.DesiredSize.Height;

        return new TextMeasurement(
            Fits: scaledWidthDips <= availableWidthDips + TextFitToleranceDips &&
                  measuredHeightDips <= availableHeightDips + TextFitToleranceDips);
    }

    /// <summary>
    /// Returns the object's box in millimetres with width and height swapped at 90 and 270 degrees,
    /// using the same rule as the drawing methods.
    /// </summary>
    private static (double WidthMillimeters, double HeightMillimeters)
     GetTextContentSizeMillimeters(TextObject textObject)
    {
        var normalizedRotation =
            NormalizeRightAngle(textObject.Rotation);

        var swapDimensions =
            normalizedRotation == 90 ||
            normalizedRotation == 270;

        return swapDimensions
            ? (textObject.Height, textObject.Width)
            : (textObject.Width, textObject.Height);
    }

    /// <summary>
    /// Non-finite values (NaN or infinity) become 1. Finite values are clamped, so 0 becomes 0.1
    /// and 10 becomes 4.
    /// </summary>
    private static double NormalizeTextHorizontalScale(double value)
    {
        if (!double.IsFinite(value))
        {
            return 1.0;
        }

        return Math.Clamp(value, 0.1, 4.0);
    }

    /// <summary>
    /// Result of the fit calculation: the font size to draw, in points, and whether the text still
    /// overflows at that size.
    /// </summary>
    private readonly record struct TextLayoutInfo(
        double EffectiveFontSize,
        bool IsOverflowing);

    private readonly record struct TextMeasurement(
        bool Fits);

    /// <summary>
    /// The clip always spans the whole label rectangle. Ellipse inscribes an ellipse in it, so a
    /// non-square label is clipped to an oval, and any shape not listed falls back to a plain
    /// rectangle.
    /// </summary>
    private Geometry CreateLabelClipGeometry(
        LabelShapeSettings shapeSettings,
        double width,
        double height)
    {
        var rect = new System.Windows.Rect(0, 0, width, height);

        // The corner radius is scaled from millimetres and used for both axes, giving circular
        // rather than elliptical corners.
        return shapeSettings.Shape switch
        {
            LabelShapeKind.RoundedRectangle => new RectangleGeometry(
                rect,
                Math.Max(0, shapeSettings.CornerRadius * Scale),
                Math.Max(0, shapeSettings.CornerRadius * Scale)),

            LabelShapeKind.Ellipse => new EllipseGeometry(rect),

            _ => new RectangleGeometry(rect)
        };
    }

    /// <summary>
    /// Builds the same shape as CreateLabelClipGeometry at the full label size, so the printed
    /// outline follows the clip edge.
    /// </summary>
    private Shape CreateLabelOutline(
        LabelShapeSettings shapeSettings,
        double width,
        double height)
    {
        Shape shape = shapeSettings.Shape switch
        {
            LabelShapeKind.RoundedRectangle => new Rectangle
            {
                Width = width,
                Height = height,
                RadiusX = Math.Max(0, shapeSettings.CornerRadius * Scale),
                RadiusY = Math.Max(0, shapeSettings.CornerRadius * Scale)
            },

            LabelShapeKind.Ellipse => new Ellipse
            {
                Width = width,
                Height = height
            },

            _ => new Rectangle
            {
                Width = width,
                Height = height
            }
        };

        // The transparent fill keeps the outline from hiding the objects it is drawn over.
        shape.Fill = Brushes.Transparent;
        shape.Stroke = Brushes.Black;
        shape.StrokeThickness = Math.Max(0, shapeSettings.OutlineThickness * Scale);
        shape.IsHitTestVisible = false;
        shape.SnapsToDevicePixels = false;

        // Only the dashed style adds a dash pattern; any other style is drawn solid.
        if (shapeSettings.OutlineStyle == OutlineLineStyle.Dash)
        {
            shape.StrokeDashArray = new DoubleCollection { 5, 3 };
        }

        return shape;
    }

    /// <summary>
    /// Blank names fall back to Segoe UI, and non-blank names are trimmed before use.
    /// </summary>
    private static System.Windows.Media.FontFamily CreateFontFamily(string? fontFamilyName)
    {
        var familyName = string.IsNullOrWhiteSpace(fontFamilyName)
            ? "Segoe UI"
            : fontFamilyName.Trim();

        try
        {
            return new System.Windows.Media.FontFamily(familyName);
        }
        catch (ArgumentException)
        {
            // The constructor throws ArgumentException for a name it rejects; falling back instead
            // keeps one bad font name from stopping the whole sheet.
            return new System.Windows.Media.FontFamily("Segoe UI");
        }
    }

    /// <summary>
    /// Parses the stored colour text with WPF's ColorConverter, which accepts names and hex forms.
    /// Blank, unparsable or non-colour input returns the given fallback brush instead of throwing.
    /// </summary>
    private static System.Windows.Media.Brush CreateBrush(
        string? colorText,
        System.Windows.Media.Brush fallback)
    {
        if (string.IsNullOrWhiteSpace(colorText))
        {
            return fallback;
        }

        try
        {
            // ColorConverter signals bad input with FormatException or NotSupportedException, and
            // both are caught below.
            var converted = System.Windows.Media.ColorConverter.ConvertFromString(colorText);

            if (converted is System.Windows.Media.Color color)
            {
                return new System.Windows.Media.SolidColorBrush(color);
            }
        }
        catch (FormatException)
        {
            // Invalid persisted values should not prevent label rendering.
        }
        catch (NotSupportedException)
        {
            // Invalid persisted values should not prevent label rendering.
        }

        return fallback;
    }

    /// <summary>
    /// Example: 9 pt × 96 / 72 = 12 dips.
    /// </summary>
    private static double ConvertPointsToDips(double points)
    {
        return points * DipsPerInch / PointsPerInch;
    }

    /// <summary>
    /// Reduces any angle to 0, 90, 180 or 270. For example, −100 becomes 260 after the modulo
    /// fix-up, 260 / 90 ≈ 2.89 rounds to 3, giving 270.
    /// </summary>
    private static double NormalizeRightAngle(double angle)
    {
        var normalizedAngle = angle % 360.0;

        if (normalizedAngle < 0)
        {
            normalizedAngle += 360.0;
        }

        // Math.Round rounds halves to even by default, so 45 degrees (0.5) snaps to 0 and 135
        // degrees (1.5) snaps to 180.
        var rightAngle = Math.Round(normalizedAngle / 90.0) * 90.0;

        // Angles just under 360, such as 350, round up to 360 and are wrapped back to 0 so callers
        // only ever see 0, 90, 180 or 270.
        return rightAngle >= 360.0
            ? rightAngle - 360.0
            : rightAngle;
    }

    /// <summary>
    /// Compares with a 0.0001 tolerance so rotations and scales that are off by rounding error
    /// still take the identity or unscaled path.
    /// </summary>
    private static bool AreEqual(double first, double second)
    {
        return Math.Abs(first - second) < 0.0001;
    }
}
