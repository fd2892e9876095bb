/*
 * Turns a PrinterDiagnosticsSnapshot into a localized plain-text report and into an indented JSON
 * export. ToText walks fixed sections in order: environment, printer, capabilities, page,
 * calibration and paper sizes, with an error line last when present. Every label comes from
 * UiLanguageService. The public Format helpers render single values and are shared by the report,
 * while None and the yes/no helpers supply localized text for missing or boolean data.
 */
using System.Drawing.Printing;
using System.Text;
using System.Text.Json;
using TalviRen.App.Services.Localization;

namespace TalviRen.App.Services.Diagnostics;

/// <summary>
/// Converts a printer snapshot into a stable text report and JSON export.
/// </summary>
public static class PrinterDiagnosticsFormatter
{
    public static string ToText(PrinterDiagnosticsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var report = new StringBuilder();
        report.AppendLine(UiLanguageService.GetString("PrinterDiagnostics_ReportHeader"));
        // A 72-character rule of equals signs underlines the header.
        report.AppendLine(new string('=', 72));
        report.AppendLine();

        AppendSection(report, "PrinterDiagnostics_SectionEnvironment");
        // Capture time uses the round-trip O format with the invariant culture, so it reads the
        // same in every UI language.
        AppendValue(report, Localized("PrinterDiagnostics_Captured"), snapshot.CapturedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        AppendValue(report, Localized("PrinterDiagnostics_Application"), snapshot.ApplicationVersion);
        AppendValue(report, Localized("PrinterDiagnostics_OS"), snapshot.OperatingSystem);
        AppendValue(report, Localized("PrinterDiagnostics_Framework"), snapshot.Framework);
        AppendValue(report, Localized("PrinterDiagnostics_ProcessArchitecture"), snapshot.ProcessArchitecture);
        report.AppendLine();

        AppendSection(report, "PrinterDiagnostics_SectionPrinter");
        AppendValue(report, Localized("PrinterDiagnostics_Name"), snapshot.PrinterName);
        // Status shows the localized Valid or Invalid text rather than yes or no.
        AppendValue(report, Localized("PrinterDiagnostics_Status"), snapshot.IsValid ? YesReady() : Invalid());
        AppendValue(report, Localized("PrinterDiagnostics_DefaultPrinter"), YesNo(snapshot.IsDefaultPrinter));
        AppendValue(report, Localized("PrinterDiagnostics_Driver"), ValueOrNone(snapshot.DriverName));
        AppendValue(report, Localized("PrinterDiagnostics_Port"), ValueOrNone(snapshot.PortName));
        AppendValue(report, Localized("PrinterDiagnostics_Location"), ValueOrNone(snapshot.Location));
        // Counts use the invariant culture so they never pick up locale-specific digit formatting.
        AppendValue(report, Localized("PrinterDiagnostics_Queue"), snapshot.QueuedJobs.ToString(System.Globalization.CultureInfo.InvariantCulture));
        AppendValue(report, Localized("PrinterDiagnostics_PrintProcessor"), ValueOrNone(snapshot.PrintProcessor));
        AppendValue(report, Localized("PrinterDiagnostics_DataType"), ValueOrNone(snapshot.DataType));
        // Spooler status is shown as eight uppercase hex digits, e.g. 5 becomes 0x00000005.
        AppendValue(report, Localized("PrinterDiagnostics_SpoolerStatus"), $"0x{snapshot.SpoolerStatus:X8}");
        report.AppendLine();

        AppendSection(report, "PrinterDiagnostics_SectionCapabilities");
        AppendValue(report, Localized("PrinterDiagnostics_Color"), YesNo(snapshot.SupportsColor));
        AppendValue(report, Localized("PrinterDiagnostics_Duplex"), YesNo(snapshot.CanDuplex));
        AppendValue(report, Localized("PrinterDiagnostics_MaxCopies"), snapshot.MaximumCopies.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The degree sign is appended directly, e.g. 90 becomes 90°.
        AppendValue(report, Localized("PrinterDiagnostics_LandscapeAngle"), snapshot.LandscapeAngle.ToString(System.Globalization.CultureInfo.InvariantCulture) + "°");
        AppendValue(report, Localized("PrinterDiagnostics_DefaultDpi"), FormatResolution(snapshot.DefaultResolution));
        // An empty resolution list shows the None text; otherwise each entry is formatted and
        // comma-joined, e.g. 300 × 300 DPI, 600 × 600 DPI.
        AppendValue(report, Localized("PrinterDiagnostics_SupportedDpi"), snapshot.Resolutions.Count == 0
            ? None()
            : string.Join(", ", snapshot.Resolutions.Select(FormatResolution)));
        report.AppendLine();

        AppendSection(report, "PrinterDiagnostics_SectionPage");
        AppendValue(report, Localized("PrinterDiagnostics_DefaultPaper"), FormatPaper(snapshot.DefaultPaper));
        var page = snapshot.DefaultPage;
        // Without a default page, only the physical and printable size rows are written, both as
        // None, so the origin, margin and source rows are omitted.
        if (page is not null)
        {
            AppendValue(report, Localized("PrinterDiagnostics_PhysicalSize"), FormatSize(page.PhysicalWidthMm, page.PhysicalHeightMm));
            AppendValue(report, Localized("PrinterDiagnostics_PrintableOrigin"), FormatPoint(page.PrintableXmm, page.PrintableYmm));
            AppendValue(report, Localized("PrinterDiagnostics_PrintableSize"), FormatSize(page.PrintableWidthMm, page.PrintableHeightMm));
            AppendValue(report, Localized("PrinterDiagnostics_HardMargins"), FormatPoint(page.HardMarginXmm, page.HardMarginYmm));
            AppendValue(report, Localized("PrinterDiagnostics_PaperSource"), ValueOrNone(page.PaperSource));
            AppendValue(report, Localized("PrinterDiagnostics_PageLandscape"), YesNo(page.Landscape));
            AppendValue(report, Localized("PrinterDiagnostics_PageColor"), YesNo(page.Color));
        }
        else
        {
            AppendValue(report, Localized("PrinterDiagnostics_PhysicalSize"), None());
            AppendValue(report, Localized("PrinterDiagnostics_PrintableSize"), None());
        }

        report.AppendLine();
        AppendSection(report, "PrinterDiagnostics_SectionCalibration");
        AppendValue(report, Localized("PrinterDiagnostics_CalibrationEnabled"), YesNo(snapshot.Calibration.IsEnabled));
        AppendValue(report, Localized("PrinterDiagnostics_CalibrationActive"), YesNo(snapshot.Calibration.IsActive));
        AppendValue(report, Localized("PrinterDiagnostics_XOffset"), FormatMm(snapshot.Calibration.XOffsetMm));
        AppendValue(report, Localized("PrinterDiagnostics_YOffset"), FormatMm(snapshot.Calibration.YOffsetMm));
        AppendValue(report, Localized("PrinterDiagnostics_WidthAdjustment"), FormatMm(snapshot.Calibration.WidthAdjustmentMm));
        AppendValue(report, Localized("PrinterDiagnostics_HeightAdjustment"), FormatMm(snapshot.Calibration.HeightAdjustmentMm));
        // An unset timestamp (the DateTime default) prints None; otherwise the UTC value is
        // converted to local time and formatted in the current culture.
        AppendValue(report, Localized("PrinterDiagnostics_Updated"), snapshot.Calibration.UpdatedUtc == default
            ? None()
            : snapshot.Calibration.UpdatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture));

        report.AppendLine();
        AppendSection(report, "PrinterDiagnostics_SectionPaper");
        if (snapshot.PaperSizes.Count == 0)
        {
            report.AppendLine(None());
        }
        else
        {
            foreach (var paper in snapshot.PaperSizes)
            {
                // Each paper is one bullet line, e.g. - A4: 210 × 297 mm, with the localized
                // default mark in brackets appended for the default size.
                var marker = paper.IsDefault ? " [" + Localized("PrinterDiagnostics_DefaultMark") + "]" : string.Empty;
                report.Append("- ");
                report.Append(paper.Name);
                report.Append(": ");
                report.Append(FormatSize(paper.WidthMm, paper.HeightMm));
                report.AppendLine(marker);
            }
        }

        // The error paragraph is added only when the snapshot carries non-blank error text.
        if (!string.IsNullOrWhiteSpace(snapshot.Error))
        {
            report.AppendLine();
            report.AppendLine(UiLanguageService.Format("PrinterDiagnostics_Error", snapshot.Error));
        }

        // Trimming and then adding one newline guarantees exactly one trailing line break,
        // whatever the last section wrote.
        return report.ToString().TrimEnd() + Environment.NewLine;
    }

    public static string ToJson(PrinterDiagnosticsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Uses default serializer settings, so property names appear as declared and enums as
        // numbers, unlike the localized text report.
        return JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    public static string FormatResolution(PrinterResolutionDiagnostics resolution)
    {
        if (resolution is null)
        {
            return None();
        }

        // Both axes positive give X × Y DPI; only one positive axis gives that single value;
        // neither gives None. Example: X 300 and Y 0 yield 300 DPI, and a Kind of Draft turns it
        // into 300 DPI (Draft).
        var dpi = resolution.X > 0 && resolution.Y > 0
            ? $"{resolution.X} × {resolution.Y} DPI"
            : resolution.X > 0 ? $"{resolution.X} DPI"
            : resolution.Y > 0 ? $"{resolution.Y} DPI"
            : None();
        return string.IsNullOrWhiteSpace(resolution.Kind) ? dpi : $"{dpi} ({resolution.Kind})";
    }

    public static string FormatPaper(PrinterPaperDiagnostics paper)
    {
        return paper is null
            ? None()
            : paper.Name + " · " + FormatSize(paper.WidthMm, paper.HeightMm);
    }

    public static string FormatSize(double widthMm, double heightMm)
    {
        // Shows up to two decimals with trailing zeros dropped, using the current culture's
        // decimal separator: 210.004 by 297.5 gives 210 × 297.5 mm.
        return $"{widthMm:0.##} × {heightMm:0.##} mm";
    }

    public static string FormatPoint(double xMm, double yMm)
    {
        return $"X {xMm:0.##} mm · Y {yMm:0.##} mm";
    }

    public static string FormatMm(double value)
    {
        // Non-zero values always carry a sign and zero prints bare: 1.5 gives +1.5 mm, -0.25 gives
        // -0.25 mm, and 0 or a value like 0.001 that rounds to zero gives 0 mm.
        return $"{value:+0.##;-0.##;0} mm";
    }

    public static string YesNo(bool value)
    {
        return Localized(value
            ? "PrinterDiagnostics_Yes"
            : "PrinterDiagnostics_No");
    }

    public static string ValueOrNone(string? value)
    {
        // Non-blank values are trimmed; null, empty or whitespace-only values become the None
        // text.
        return string.IsNullOrWhiteSpace(value) ? None() : value.Trim();
    }

    private static void AppendSection(StringBuilder builder, string resourceKey)
    {
        // Section headings are the localized title wrapped in square brackets on their own line.
        builder.AppendLine("[" + Localized(resourceKey) + "]");
    }

    private static void AppendValue(StringBuilder builder, string label, string value)
    {
        builder.Append(label);
        builder.Append(": ");
        builder.AppendLine(value);
    }

    /// <summary>
    /// Labels resolve through the current UI language at call time, so the same snapshot renders
    /// differently after a language change.
    /// </summary>
    private static string Localized(string resourceKey)
    {
        return UiLanguageService.GetString(resourceKey);
    }

    private static string None()
    {
        return Localized("PrinterDiagnostics_None");
    }

    private static string YesReady()
    {
        return Localized("PrinterDiagnostics_Valid");
    }

    private static string Invalid()
    {
        return Localized("PrinterDiagnostics_Invalid");
    }
}
