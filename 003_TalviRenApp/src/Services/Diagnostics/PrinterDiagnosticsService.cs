/*
 * Captures what Windows knows about one printer: the spooler's queue record (PRINTER_INFO_2 through
 * GetPrinter), the driver's capabilities, resolutions, paper sizes and default page through
 * PrinterSettings, and the calibration profile kept for the printer. Capture never throws: each
 * part that fails leaves its fields at their defaults and adds its message to Error.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using TalviRen.App.Services.Printing;

namespace TalviRen.App.Services.Diagnostics;

/// <summary>
/// Capture runs the calibration lookup, the spooler read and the driver read one after another
/// through Run, so a part that throws does not stop the parts after it, and what each part set
/// before throwing stays in the snapshot.
/// </summary>
public sealed class PrinterDiagnosticsService
{
    /// <summary>
    /// Win32 ERROR_INSUFFICIENT_BUFFER, which GetPrinter sets when the buffer it is given is too
    /// small, as the sizing call with a zero-length buffer expects.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// PrinterSettings reports sizes in hundredths of an inch.
    /// </summary>
    private const double HundredthsOfInchToMillimeters = 25.4d / 100d;

    /// <summary>
    /// A null or whitespace name trims to empty and returns a snapshot with only the environment
    /// fields and the no-printer message.
    /// </summary>
    public PrinterDiagnosticsSnapshot Capture(string printerName)
    {
        // The environment fields are filled before any printer access, so they are present
        // whatever fails later; a missing assembly version reads "unknown".
        var snapshot = new PrinterDiagnosticsSnapshot
        {
            CapturedAt = DateTimeOffset.Now,
            ApplicationVersion = typeof(PrinterDiagnosticsService).Assembly.GetName().Version?.ToString() ?? "unknown",
            OperatingSystem = RuntimeInformation.OSDescription,
            Framework = RuntimeInformation.FrameworkDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            PrinterName = printerName?.Trim() ?? string.Empty
        };

        if (snapshot.PrinterName.Length == 0)
        {
            snapshot.Error = "No printer is selected.";
            return snapshot;
        }

        var errors = new List<string>();
        Run(() => snapshot.Calibration = new PrinterProfileStore().GetProfile(snapshot.PrinterName), errors);
        Run(() => ReadSpoolerInformation(snapshot), errors);
        Run(() => ReadDriverSettings(snapshot), errors);
        // With two failing parts, Error holds both messages joined by one space, in the order the
        // parts ran.
        snapshot.Error = errors.Count == 0 ? null : string.Join(" ", errors);
        return snapshot;
    }

    /// <summary>
    /// Catches every exception and keeps only its message.
    /// </summary>
    private static void Run(Action capture, List<string> errors)
    {
        try
        {
            capture();
        }
        catch (Exception exception)
        {
            errors.Add(exception.Message);
        }
    }

    private static void ReadSpoolerInformation(PrinterDiagnosticsSnapshot snapshot)
    {
        // A null pointer for the defaults opens the printer with default access; the
        // Win32Exception carries the spooler's error code and message back to Run.
        if (!OpenPrinter(snapshot.PrinterName, out var printerHandle, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Starts at zero so the finally block frees only a buffer that was actually allocated.
        var buffer = IntPtr.Zero;
        try
        {
            // The first call only asks for the buffer size the record needs.
            if (!GetPrinter(printerHandle, 2, IntPtr.Zero, 0, out var neededBytes)
                && Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
            {
                // Any error other than an undersized buffer ends the read before allocation.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The second call writes the PRINTER_INFO_2 record followed by the strings its
            // pointers refer to.
            buffer = Marshal.AllocHGlobal(neededBytes);
            if (!GetPrinter(printerHandle, 2, buffer, neededBytes, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Strings are copied out here, while the buffer is still allocated, because the
            // pointers lead into it; a zero pointer gives null, so an empty field stays null.
            var info = Marshal.PtrToStructure<PrinterInfo2>(buffer);
            snapshot.DriverName = Marshal.PtrToStringUni(info.pDriverName);
            snapshot.PortName = Marshal.PtrToStringUni(info.pPortName);
            snapshot.Location = Marshal.PtrToStringUni(info.pLocation);
            snapshot.PrintProcessor = Marshal.PtrToStringUni(info.pPrintProcessor);
            snapshot.DataType = Marshal.PtrToStringUni(info.pDatatype);
            snapshot.QueuedJobs = (int)info.cJobs;
            snapshot.SpoolerStatus = info.Status;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }

            // Runs whenever OpenPrinter succeeded, including when either GetPrinter call threw;
            // its result is not checked.
            ClosePrinter(printerHandle);
        }
    }

    private static void ReadDriverSettings(PrinterDiagnosticsSnapshot snapshot)
    {
        // IsValid is recorded before the check, so an unavailable printer shows false in the
        // snapshot.
        var settings = new PrinterSettings { PrinterName = snapshot.PrinterName };
        snapshot.IsValid = settings.IsValid;
        if (!settings.IsValid)
        {
            throw new InvalidOperationException($"The printer '{snapshot.PrinterName}' is not available.");
        }

        snapshot.IsDefaultPrinter = settings.IsDefaultPrinter;
        snapshot.SupportsColor = settings.SupportsColor;
        snapshot.CanDuplex = settings.CanDuplex;
        snapshot.MaximumCopies = settings.MaximumCopies;
        snapshot.LandscapeAngle = settings.LandscapeAngle;
        snapshot.Resolutions = settings.PrinterResolutions
            .Cast<PrinterResolution>()
            .Select(ToDiagnostics)
            .ToList();

        var page = settings.DefaultPageSettings;
        snapshot.DefaultResolution = ToDiagnostics(page.PrinterResolution);

        var defaultPaper = page.PaperSize;
        // Each size is flagged as default when it matches the default page's paper by IsSamePaper,
        // so a driver listing the same size twice gets two flagged entries.
        snapshot.PaperSizes = settings.PaperSizes
            .Cast<PaperSize>()
            .Select(paper => ToDiagnostics(paper, IsSamePaper(paper, defaultPaper)))
            .ToList();
        snapshot.DefaultPaper = defaultPaper is null ? null : ToDiagnostics(defaultPaper, isDefault: true);

        // All values come from hundredths of an inch; for example a bounds width of 400 becomes
        // 400 × 0.254 = 101.6 mm.
        snapshot.DefaultPage = new PrinterPageDiagnostics(
            ToMillimeters(page.Bounds.Width),
            ToMillimeters(page.Bounds.Height),
            ToMillimeters(page.PrintableArea.X),
            ToMillimeters(page.PrintableArea.Y),
            ToMillimeters(page.PrintableArea.Width),
            ToMillimeters(page.PrintableArea.Height),
            ToMillimeters(page.HardMarginX),
            ToMillimeters(page.HardMarginY),
            page.PaperSource?.SourceName,
            page.Landscape,
            page.Color);
    }

    private static PrinterResolutionDiagnostics ToDiagnostics(PrinterResolution resolution) =>
        new(resolution.X, resolution.Y, resolution.Kind.ToString());

    private static PrinterPaperDiagnostics ToDiagnostics(PaperSize paper, bool isDefault) =>
        new(paper.PaperName, ToMillimeters(paper.Width), ToMillimeters(paper.Height), isDefault);

    /// <summary>
    /// Needs both the raw kind and the name to match, the name ignoring case; with no default paper
    /// nothing matches.
    /// </summary>
    private static bool IsSamePaper(PaperSize paper, PaperSize? defaultPaper) =>
        defaultPaper is not null
        && paper.RawKind == defaultPaper.RawKind
        && string.Equals(paper.PaperName, defaultPaper.PaperName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rounds to two decimals, so 827 hundredths gives 210.058 and becomes 210.06 mm.
    /// </summary>
    private static double ToMillimeters(double hundredthsOfInch) =>
        Math.Round(hundredthsOfInch * HundredthsOfInchToMillimeters, 2);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the failure code after each of these calls.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(IntPtr hPrinter, int dwLevel, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// PRINTER_INFO_2 with its strings left as pointers into the GetPrinter buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo2
    {
        /// <summary>
        /// Fields must keep the native order and sizes, since PtrToStructure reads them
        /// sequentially; IntPtr makes the pointer fields follow the process's pointer width.
        /// </summary>
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        public IntPtr pPortName;
        public IntPtr pDriverName;
        public IntPtr pComment;
        public IntPtr pLocation;
        public IntPtr pDevMode;
        public IntPtr pSepFile;
        public IntPtr pPrintProcessor;
        public IntPtr pDatatype;
        public IntPtr pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }
}
