/*
 * What a printer diagnostics capture found: the environment, the print queue as the spooler
 * reports it, the driver's capabilities, resolutions and paper sizes, the default page, and the
 * calibration profile kept for the printer. A capture that failed partway keeps what it found and
 * names the failure in Error. The shape serializes with the default JSON settings for export.
 */
using TalviRen.App.Services.Printing;

namespace TalviRen.App.Services.Diagnostics;

public sealed class PrinterDiagnosticsSnapshot
{
    public DateTimeOffset CapturedAt { get; set; }

    public string ApplicationVersion { get; set; } = string.Empty;

    public string OperatingSystem { get; set; } = string.Empty;

    public string Framework { get; set; } = string.Empty;

    public string ProcessArchitecture { get; set; } = string.Empty;

    public string PrinterName { get; set; } = string.Empty;

    public bool IsValid { get; set; }

    public bool IsDefaultPrinter { get; set; }

    public string? DriverName { get; set; }

    public string? PortName { get; set; }

    public string? Location { get; set; }

    public string? PrintProcessor { get; set; }

    public string? DataType { get; set; }

    public int QueuedJobs { get; set; }

    /// <summary>
    /// The spooler's PRINTER_STATUS_* flags.
    /// </summary>
    public uint SpoolerStatus { get; set; }

    public bool SupportsColor { get; set; }

    public bool CanDuplex { get; set; }

    public int MaximumCopies { get; set; }

    public int LandscapeAngle { get; set; }

    public PrinterResolutionDiagnostics DefaultResolution { get; set; } = new(0, 0, string.Empty);

    public IReadOnlyList<PrinterResolutionDiagnostics> Resolutions { get; set; } = [];

    public PrinterPaperDiagnostics? DefaultPaper { get; set; }

    public PrinterPageDiagnostics? DefaultPage { get; set; }

    public PrinterCalibrationProfile Calibration { get; set; } = new();

    public IReadOnlyList<PrinterPaperDiagnostics> PaperSizes { get; set; } = [];

    public string? Error { get; set; }
}

public sealed record PrinterResolutionDiagnostics(int X, int Y, string Kind);

public sealed record PrinterPaperDiagnostics(string Name, double WidthMm, double HeightMm, bool IsDefault);

/// <summary>
/// The driver's default page in millimetres: the whole sheet, the printable area and its origin,
/// and the hard margins the printer cannot print into.
/// </summary>
public sealed record PrinterPageDiagnostics(
    double PhysicalWidthMm,
    double PhysicalHeightMm,
    double PrintableXmm,
    double PrintableYmm,
    double PrintableWidthMm,
    double PrintableHeightMm,
    double HardMarginXmm,
    double HardMarginYmm,
    string? PaperSource,
    bool Landscape,
    bool Color);
