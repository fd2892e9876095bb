/*
 * Queries installed printers through System.Drawing.Printing and turns their reported resolutions
 * and paper sizes into plain DPI integers and millimetre records. It also stores the last chosen
 * printer and copy count in a JSON file under the local application data folder. Every printer
 * query builds a fresh PrinterSettings for the trimmed printer name, checks IsValid and catches
 * any exception, so an unknown printer or a failing call yields an empty list or null instead of
 * an error. SaveLastPrintSelection writes the saved selection, and the two GetLastUsed methods
 * read it back through LoadSettings, each call reading the file again.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TalviRen.App.Services.Printing
{
    public sealed class PrinterService : IPrinterService
    {
        /// <summary>
        /// PrinterSettings reports paper sizes in hundredths of an inch, and multiplying by 0.254
        /// gives millimetres, so 827 becomes 210.058 mm.
        /// </summary>
        private const double HundredthsOfInchToMillimeters = 25.4d / 100d;
        /// <summary>
        /// The path is fixed at construction, but the folder is only created when a selection is
        /// saved.
        /// </summary>
        private readonly string _settingsFilePath;

        public PrinterService()
        {
            var appDataDirectory = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "TalviRen");

            _settingsFilePath = Path.Combine(appDataDirectory, "print-preview-settings.json");
        }

        /// <summary>
        /// Blank names are dropped and the rest are sorted with the default string comparison; if
        /// enumerating the printers throws, an empty list is returned.
        /// </summary>
        public IReadOnlyList<string> GetInstalledPrinterNames()
        {
            try
            {
                return PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .OrderBy(name => name)
                    .ToArray();
            }
            catch
            {
                return System.Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns null when the system default printer cannot be read, is reported invalid or has
        /// a blank name.
        /// </summary>
        public string? GetDefaultPrinterName()
        {
            try
            {
                var printerSettings = new PrinterSettings();
                if (!printerSettings.IsValid || string.IsNullOrWhiteSpace(printerSettings.PrinterName))
                {
                    return null;
                }

                return printerSettings.PrinterName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A SortedSet both removes duplicate DPI values and returns them in ascending order. The
        /// default resolution is added too, so it appears even when the printer's resolution list
        /// leaves it out. Entries with no positive X or Y are skipped.
        /// </summary>
        public IReadOnlyList<int> GetSupportedPrinterResolutions(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return System.Array.Empty<int>();
            }

            try
            {
                var printerSettings = new PrinterSettings { PrinterName = printerName.Trim() };
                if (!printerSettings.IsValid)
                {
                    return System.Array.Empty<int>();
                }

                var resolutions = new SortedSet<int>();
                foreach (PrinterResolution resolution in printerSettings.PrinterResolutions)
                {
                    var dpi = GetScalarResolutionDpi(resolution);
                    if (dpi is > 0)
                    {
                        resolutions.Add(dpi.Value);
                    }
                }

                var defaultDpi = GetScalarResolutionDpi(printerSettings.DefaultPageSettings.PrinterResolution);
                if (defaultDpi is > 0)
                {
                    resolutions.Add(defaultDpi.Value);
                }

                return resolutions.ToArray();
            }
            catch
            {
                return System.Array.Empty<int>();
            }
        }

        /// <summary>
        /// GetScalarResolutionDpi reduces the printer's default resolution to one DPI number; the
        /// result is null for a blank or invalid name or for a resolution with no positive axis.
        /// </summary>
        public int? GetDefaultPrinterResolutionDpi(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return null;
            }

            try
            {
                var printerSettings = new PrinterSettings { PrinterName = printerName.Trim() };
                if (!printerSettings.IsValid)
                {
                    return null;
                }

                return GetScalarResolutionDpi(printerSettings.DefaultPageSettings.PrinterResolution);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the printer's order and drops a size only when an earlier one has the same name
        /// ignoring case and both sides within 0.01 mm. Two entries that share a name but differ in
        /// size therefore both stay.
        /// </summary>
        public IReadOnlyList<PrinterPaperSize> GetSupportedPaperSizes(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return System.Array.Empty<PrinterPaperSize>();
            }

            try
            {
                var printerSettings = new PrinterSettings { PrinterName = printerName.Trim() };
                if (!printerSettings.IsValid)
                {
                    return System.Array.Empty<PrinterPaperSize>();
                }

                var paperSizes = new List<PrinterPaperSize>();
                foreach (PaperSize paperSize in printerSettings.PaperSizes)
                {
                    var converted = ConvertPaperSize(paperSize);
                    if (converted is not null &&
                        !paperSizes.Any(existing =>
                            string.Equals(existing.Name, converted.Name, System.StringComparison.OrdinalIgnoreCase) &&
                            AreSameDimension(existing.WidthMm, converted.WidthMm) &&
                            AreSameDimension(existing.HeightMm, converted.HeightMm)))
                    {
                        paperSizes.Add(converted);
                    }
                }

                return paperSizes;
            }
            catch
            {
                return System.Array.Empty<PrinterPaperSize>();
            }
        }

        /// <summary>
        /// Applies the same conversion as GetSupportedPaperSizes, so the result has the same name
        /// and millimetre values as the matching list entry.
        /// </summary>
        public PrinterPaperSize? GetDefaultPaperSize(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return null;
            }

            try
            {
                var printerSettings = new PrinterSettings { PrinterName = printerName.Trim() };
                if (!printerSettings.IsValid)
                {
                    return null;
                }

                return ConvertPaperSize(printerSettings.DefaultPageSettings.PaperSize);
            }
            catch
            {
                return null;
            }
        }

        public string? GetLastUsedPrinterName()
        {
            return LoadSettings()?.PrinterName;
        }

        /// <summary>
        /// A missing file gives 1, and any stored count is clamped into 1..999: a stored 0 gives 1
        /// and 5000 gives 999.
        /// </summary>
        public int GetLastUsedCopyCount()
        {
            return System.Math.Clamp(LoadSettings()?.Copies ?? 1, 1, 999);
        }

        /// <summary>
        /// A blank printer name writes nothing. The JSON goes to a .tmp file first and is then
        /// moved over the real file, so the old settings are replaced only after the new text is
        /// fully written. Any failure is ignored and the method returns normally.
        /// </summary>
        public void SaveLastPrintSelection(string printerName, int copies)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(_settingsFilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var settings = new PrintPreviewSettings
                {
                    PrinterName = printerName.Trim(),
                    Copies = System.Math.Clamp(copies, 1, 999),
                };

                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                var tempPath = _settingsFilePath + ".tmp";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, _settingsFilePath, overwrite: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reduces a resolution to one number: X when it is positive, otherwise Y, otherwise null.
        /// For example, a 600 x 1200 resolution gives 600. The callers skip a null result.
        /// </summary>
        private static int? GetScalarResolutionDpi(PrinterResolution? resolution)
        {
            if (resolution is null)
            {
                return null;
            }

            var x = resolution.X;
            var y = resolution.Y;
            if (x > 0 && y > 0)
            {
                return x;
            }

            if (x > 0)
            {
                return x;
            }

            if (y > 0)
            {
                return y;
            }

            return null;
        }

        /// <summary>
        /// Returns null for a missing size or a non-positive side, checked both before and after
        /// normalization; an unnamed size gets the label "Printer paper".
        /// </summary>
        private static PrinterPaperSize? ConvertPaperSize(PaperSize? paperSize)
        {
            if (paperSize is null || paperSize.Width <= 0 || paperSize.Height <= 0)
            {
                return null;
            }

            var rawWidthMm = paperSize.Width * HundredthsOfInchToMillimeters;
            var rawHeightMm = paperSize.Height * HundredthsOfInchToMillimeters;
            var normalized = NormalizePaperDimensions(rawWidthMm, rawHeightMm);
            var (widthMm, heightMm) = normalized;
            if (widthMm <= 0 || heightMm <= 0)
            {
                return null;
            }

            return new PrinterPaperSize(
                string.IsNullOrWhiteSpace(paperSize.PaperName) ? "Printer paper" : paperSize.PaperName.Trim(),
                widthMm,
                heightMm);
        }

        /// <summary>
        /// Snaps to whole millimetres only when both sides are within 0.13 mm of a whole number;
        /// otherwise both sides keep two decimals. A4 reported as 827 x 1169 gives 210.058 x
        /// 296.926, which is off by 0.058 and 0.074, so it becomes 210 x 297. Letter at 850 x 1100
        /// gives 215.9 x 279.4, and because 279.4 is 0.4 from 279, both sides stay at 215.9 x
        /// 279.4.
        /// </summary>
        private static (double WidthMm, double HeightMm) NormalizePaperDimensions(double widthMm, double heightMm)
        {
            var roundedWidth = System.Math.Round(widthMm, System.MidpointRounding.AwayFromZero);
            var roundedHeight = System.Math.Round(heightMm, System.MidpointRounding.AwayFromZero);

            if (System.Math.Abs(widthMm - roundedWidth) <= 0.13d &&
                System.Math.Abs(heightMm - roundedHeight) <= 0.13d)
            {
                return (roundedWidth, roundedHeight);
            }

            return (
                NormalizeMillimetersForDisplay(widthMm),
                NormalizeMillimetersForDisplay(heightMm));
        }

        private static double NormalizeMillimetersForDisplay(double value)
        {
            return System.Math.Round(value, 2, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// This tolerance is used only for duplicate detection and is finer than the 0.13 mm snap.
        /// </summary>
        private static bool AreSameDimension(double first, double second)
        {
            return System.Math.Abs(first - second) <= 0.01d;
        }

        /// <summary>
        /// Returns null when the file is absent, unreadable or not valid JSON, and also when it
        /// holds the JSON literal null; callers treat all of these as no saved selection.
        /// </summary>
        private PrintPreviewSettings? LoadSettings()
        {
            try
            {
                if (!File.Exists(_settingsFilePath))
                {
                    return null;
                }

                var json = File.ReadAllText(_settingsFilePath);
                return JsonSerializer.Deserialize<PrintPreviewSettings>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies starts at 1, so a file without that property still yields one copy.
        /// </summary>
        private sealed class PrintPreviewSettings
        {
            public string? PrinterName { get; set; }
            public int Copies { get; set; } = 1;
        }
    }
}
