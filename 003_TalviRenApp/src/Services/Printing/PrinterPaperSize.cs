/*
 * A paper size offered by a printer driver, in millimetres.
 */
namespace TalviRen.App.Services.Printing;

public sealed record PrinterPaperSize(string Name, double WidthMm, double HeightMm);
