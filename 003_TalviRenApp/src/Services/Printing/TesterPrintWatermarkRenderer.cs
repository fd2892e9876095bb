/*
 * Adds one watermark element per label cell to a sheet canvas, placing each one from the layout
 * margins and pitches converted from millimetres to DIPs. Each element is a grid the size of one
 * label, clipped to the label shape, holding the text as vector geometry. That geometry is rebuilt
 * for every cell, centred, scaled to fit and rotated by the configured angle. Sheets that are not
 * a Canvas are left unchanged. Watermarks get the topmost z-order and no hit-testing, so they sit
 * above the label content without taking input.
 */
using System.Windows;

using System.Windows.Controls;

using System.Windows.Media;

using System.Windows.Shapes;

namespace TalviRen.App.Services.Printing;

/// <summary>
/// Draws a vector watermark for software testing.
/// </summary>
internal static class TesterPrintWatermarkRenderer
{
    /// <summary>
    /// One millimetre is about 3.78 DIPs.
    /// </summary>
    private static double Scale => DipsPerInch / MillimetersPerInch;
    private const double DipsPerInch = 96d;
    private const double MillimetersPerInch = 25.4d;
    private const double RotationDegrees = -45d;
    private const double BaseFontSize = 100d; // WPF device-independent units.
    /// <summary>
    /// Text width may reach 84% of the label diagonal, and its height is capped at 16% of the
    /// shorter side.
    /// </summary>
    private const double TargetDiagonalRatio = 0.84d;
    private const double MaximumTextHeightRatio = 0.16d;

    /// <summary>
    /// Applies watermark to all labels in the print sheet.
    /// </summary>
    /// <param name="sheet">The root visual.</param>
    /// <param name="document">The document to analyze.</param>
    /// <param name="watermarkText">The text to display.</param>
    public static void Apply(
        FrameworkElement sheet,
        TalviRen.Core.Documents.LabelDocument document,
        string watermarkText)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        ArgumentNullException.ThrowIfNull(document);

        // Only a Canvas positions children through Canvas.SetLeft and SetTop, so any other root is
        // skipped silently.
        if (sheet is not Canvas canvas)
        {
            return;
        }

        // Empty or blank text is replaced by a built-in default.
        var normalizedText = string.IsNullOrWhiteSpace(watermarkText)
            ? "Example Labs - Test Only"
            : watermarkText.Trim();

        // Rows and columns are at least 1, so at least one watermark is always added.
        var rows = Math.Max(1, document.Layout.Rows);
        var columns = Math.Max(1, document.Layout.Columns);

        var labelWidth = Math.Max(1d, document.Layout.TemplateWidth * Scale);
        var labelHeight = Math.Max(1d, document.Layout.TemplateHeight * Scale);

        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // A new element is needed for every cell because a WPF element can have only one
                // parent.
                var watermark = CreateWatermark(document, labelWidth, labelHeight, normalizedText);

                // Example: margin 5 mm, pitch 60 mm and column 2 give 125 mm, about 472.4 DIPs.
                var labelLeftMillimeters = document.Layout.MarginLeft +
                                           column * document.Layout.HorizontalPitch;

                var labelTopMillimeters = document.Layout.MarginTop +
                                          row * document.Layout.VerticalPitch;

                Canvas.SetLeft(watermark, labelLeftMillimeters * Scale);
                Canvas.SetTop(watermark, labelTopMillimeters * Scale);

                Panel.SetZIndex(watermark, int.MaxValue);

                canvas.Children.Add(watermark);
            }
        }
    }

    private static FrameworkElement CreateWatermark(
        TalviRen.Core.Documents.LabelDocument document,
        double width,
        double height,
        string text)
    {
        var grid = new Grid
        {
            Width = width,
            Height = height
        };

        // The clip trims the rotated text ends that would spill past the label shape, for example
        // at rounded corners or on ovals.
        grid.Clip = CreateLabelClipGeometry(document, width, height);
        grid.ClipToBounds = true;

        grid.IsHitTestVisible = false;
        grid.SnapsToDevicePixels = false;
        grid.UseLayoutRounding = false;

        var textGeometry = CreateTextGeometry(width, height, text);

        var path = new Path
        {
            Data = textGeometry,
            Fill = new SolidColorBrush(Color.FromRgb(176, 176, 176)),
            Stroke = new SolidColorBrush(Color.FromRgb(96, 96, 96)),
            StrokeThickness = Math.Clamp(Math.Min(width, height) * 0.004d, 0.35d, 0.85d),
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false,
            SnapsToDevicePixels = false
        };

        grid.Children.Add(path);

        return grid;
    }

    private static Geometry CreateTextGeometry(double width, double height, string text)
    {
        var typeface = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.SemiBold,
            FontStretches.Normal);

        // A fixed pixelsPerDip of 1 is used because only the outline geometry is needed, not
        // rasterized text.
        var formattedText = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            BaseFontSize,
            Brushes.Black,
            pixelsPerDip: 1d);

        var geometry = formattedText.BuildGeometry(new Point(0, 0));

        var bounds = geometry.Bounds;

        // Text with no visible outline yields an empty group, so nothing is drawn.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return new GeometryGroup();
        }

        var diagonal = Math.Sqrt(width * width + height * height);

        var targetWidth = Math.Max(1d, diagonal * TargetDiagonalRatio);
        var targetHeight = Math.Max(1d, Math.Min(width, height) * MaximumTextHeightRatio);

        // The smaller factor satisfies both limits. Example: a 50×25 mm label is 189×94.5 DIPs,
        // its diagonal is about 211.3, and the targets are 177.5 wide and 15.1 high. Text bounds
        // of 1000×70 then give 0.1775 against 0.216, so 0.1775 is used.
        var scale = Math.Min(
            targetWidth / bounds.Width,
            targetHeight / bounds.Height);

        scale = Math.Max(0.01d, scale);

        // Matrix calls are appended in order: centre the text on the origin, scale it, rotate it
        // about its centre, then move it to the label centre. Reordering them would rotate or
        // scale about the wrong point.
        var transform = System.Windows.Media.Matrix.Identity;

        transform.Translate(
            -(bounds.X + bounds.Width / 2d),
            -(bounds.Y + bounds.Height / 2d));

        transform.Scale(scale, scale);
        transform.Rotate(RotationDegrees);

        transform.Translate(
            width / 2d,
            height / 2d);

        geometry.Transform = new MatrixTransform(transform);

        return geometry;
    }

    private static Geometry CreateLabelClipGeometry(
        TalviRen.Core.Documents.LabelDocument document,
        double width,
        double height)
    {
        var bounds = new Rect(0, 0, width, height);

        // The corner radius is converted to DIPs and used for both radii; unknown shape kinds fall
        // back to a plain rectangle.
        return document.Shape.Shape switch
        {
            TalviRen.Core.Configuration.LabelShapeKind.RoundedRectangle =>
                new RectangleGeometry(
                    bounds,
                    Math.Max(0d, document.Shape.CornerRadius * Scale),
                    Math.Max(0d, document.Shape.CornerRadius * Scale)),

            TalviRen.Core.Configuration.LabelShapeKind.Ellipse =>
                new EllipseGeometry(bounds),

            _ =>
                new RectangleGeometry(bounds)
        };
    }
}
