/*
 * Queries the installed printers (names, resolutions, paper sizes) and remembers the printer and
 * copy count of the last print.
 */
namespace TalviRen.App.Services.Printing;

public interface IPrinterService
{
    IReadOnlyList<string> GetInstalledPrinterNames();

    string? GetDefaultPrinterName();

    IReadOnlyList<int> GetSupportedPrinterResolutions(string printerName);

    int? GetDefaultPrinterResolutionDpi(string printerName);

    IReadOnlyList<PrinterPaperSize> GetSupportedPaperSizes(string printerName);

    PrinterPaperSize? GetDefaultPaperSize(string printerName);

    string? GetLastUsedPrinterName();

    int GetLastUsedCopyCount();

    void SaveLastPrintSelection(string printerName, int copies);
}
