/*
 * Builds the calibration test label: on the source document's paper, layout and shape, each label
 * carries a frame inset by a known margin, centre lines, millimetre ticks along the top and left
 * edges of the frame, and a text block naming the printer, its resolution, the correction the
 * profile applies and the frame size the print should measure. The user measures the printed label
 * against these marks and enters the errors in the calibration guide. The correction itself is
 * applied by the print service when it prints for the printer, so the marks here are never moved.
 */
using System.Globalization;
using TalviRen.Core.Configuration;
using TalviRen.Core.Documents;
using TalviRen.Core.Layout;
using TalviRen.Core.Models;

namespace TalviRen.App.Services.Printing;

public static class PrinterCalibrationTestDocumentFactory
{
    private const string MarkColor = "#FF000000";
    private const string TransparentColor = "#00FFFFFF";
    private const double MarkThicknessMm = 0.2;
    private const double TickSpacingMm = 5;
    private const double ShortTickMm = 1.5;
    private const double LongTickMm = 3;
    private const double DefaultPaperWidthMm = 100;
    private const double DefaultPaperHeightMm = 50;

    public static LabelDocument Create(
        LabelDocument source,
        string? printerName,
        PrinterCalibrationProfile profile,
        int? printerResolutionDpi = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(profile);

        var resolvedPrinterName = string.IsNullOrWhiteSpace(printerName)
            ? source.Printer?.PrinterName
            : printerName;
        var resolutionDpi = printerResolutionDpi ?? source.Printer?.ResolutionDpi;
        var document = new LabelDocument
        {
            Name = "Calibration test",
            Printer = new PrinterConfiguration
            {
                DesignOnly = source.Printer?.DesignOnly ?? false,
                PrinterName = resolvedPrinterName,
                ResolutionDpi = resolutionDpi
            },
            Paper = source.Paper,
            Layout = source.Layout,
            Shape = source.Shape,
            RegionalFormatting = source.RegionalFormatting
        };

        var width = source.Layout.TemplateWidth;
        var height = source.Layout.TemplateHeight;
        var inset = Math.Min(2d, Math.Min(width, height) / 10d);
        var frameWidth = width - 2 * inset;
        var frameHeight = height - 2 * inset;

        AddRectangle(document, inset, inset, frameWidth, frameHeight);
        AddHorizontalLine(document, inset, height / 2, frameWidth);
        AddVerticalLine(document, width / 2, inset, frameHeight);

        for (var position = TickSpacingMm; position < frameWidth; position += TickSpacingMm)
        {
            AddVerticalLine(document, inset + position, inset, TickLength(position));
        }

        for (var position = TickSpacingMm; position < frameHeight; position += TickSpacingMm)
        {
            AddHorizontalLine(document, inset, inset + position, TickLength(position));
        }

        var textMargin = inset + LongTickMm + 0.5;
        var lines = new List<string>
        {
            string.IsNullOrWhiteSpace(resolvedPrinterName) ? "-" : resolvedPrinterName.Trim()
        };
        if (resolutionDpi is > 0)
        {
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"{resolutionDpi} DPI"));
        }

        var applied = profile.IsEnabled && profile.HasAdjustment;
        lines.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"X {FormatMm(applied ? profile.XOffsetMm : 0)}  Y {FormatMm(applied ? profile.YOffsetMm : 0)}"));
        lines.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"W {FormatMm(applied ? profile.WidthAdjustmentMm : 0)}  H {FormatMm(applied ? profile.HeightAdjustmentMm : 0)}"));
        lines.Add(string.Create(CultureInfo.InvariantCulture, $"{frameWidth:0.##} × {frameHeight:0.##} mm"));

        document.Objects.Add(new TextObject
        {
            Name = "Calibration details",
            Text = string.Join(Environment.NewLine, lines),
            X = textMargin,
            Y = textMargin,
            Width = Math.Max(1d, width / 2 - textMargin - 0.5),
            Height = Math.Max(1d, height / 2 - textMargin - 0.5),
            FontSize = 6,
            TextColor = MarkColor,
            Wrapping = TextWrappingMode.Wrap,
            FitMode = TextFitMode.ShrinkToFit,
            ZIndex = document.Objects.Count
        });

        return document;
    }

    /// <summary>
    /// A one-label document filling the printer's default paper (100 × 50 mm when the driver
    /// reports none), for calibrating a printer without an open document.
    /// </summary>
    public static LabelDocument CreateStandaloneSource(
        string printerName,
        int? resolutionDpi,
        PrinterPaperSize? paperSize)
    {
        var width = paperSize is { WidthMm: > 0, HeightMm: > 0 } ? paperSize.WidthMm : DefaultPaperWidthMm;
        var height = paperSize is { WidthMm: > 0, HeightMm: > 0 } ? paperSize.HeightMm : DefaultPaperHeightMm;
        return new LabelDocument
        {
            Name = "Calibration test",
            Printer = new PrinterConfiguration
            {
                DesignOnly = false,
                PrinterName = printerName,
                ResolutionDpi = resolutionDpi
            },
            Paper = new PaperSettings
            {
                Name = paperSize?.Name ?? "User Defined",
                Width = width,
                Height = height,
                Orientation = PaperOrientation.Portrait,
                IsUserDefined = paperSize is null
            },
            Layout = new LabelLayout
            {
                Rows = 1,
                Columns = 1,
                TemplateWidth = width,
                TemplateHeight = height
            }
        };
    }

    private static double TickLength(double position) =>
        Math.Abs(position % (2 * TickSpacingMm)) < 0.001 ? LongTickMm : ShortTickMm;

    private static string FormatMm(double value) =>
        value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + " mm";

    private static void AddRectangle(LabelDocument document, double x, double y, double width, double height)
    {
        document.Objects.Add(new RectangleObject
        {
            Name = "Calibration frame",
            X = x,
            Y = y,
            Width = width,
            Height = height,
            FillColor = TransparentColor,
            StrokeColor = MarkColor,
            StrokeThickness = MarkThicknessMm,
            ZIndex = document.Objects.Count
        });
    }

    /// <summary>
    /// A line is drawn along the vertical centre of its box, so the box is centred on y.
    /// </summary>
    private static void AddHorizontalLine(LabelDocument document, double x, double y, double length)
    {
        document.Objects.Add(new LineObject
        {
            Name = "Calibration mark",
            X = x,
            Y = y - MarkThicknessMm,
            Width = length,
            Height = 2 * MarkThicknessMm,
            StrokeColor = MarkColor,
            StrokeThickness = MarkThicknessMm,
            LineStyle = LabelLineStyle.Solid,
            ZIndex = document.Objects.Count
        });
    }

    /// <summary>
    /// At 90 degrees the stored box is the rotated footprint: narrow and as tall as the line.
    /// </summary>
    private static void AddVerticalLine(LabelDocument document, double x, double y, double length)
    {
        document.Objects.Add(new LineObject
        {
            Name = "Calibration mark",
            X = x - MarkThicknessMm,
            Y = y,
            Width = 2 * MarkThicknessMm,
            Height = length,
            Rotation = 90,
            StrokeColor = MarkColor,
            StrokeThickness = MarkThicknessMm,
            LineStyle = LabelLineStyle.Solid,
            ZIndex = document.Objects.Count
        });
    }
}
