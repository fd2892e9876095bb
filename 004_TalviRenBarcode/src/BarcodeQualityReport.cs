/*
 * Holds a barcode check's verdict, summary and detail lines, and renders them as the summary
 * followed by one bulleted line per detail.
 */
namespace TalviRen.Barcode;

public sealed record BarcodeQualityReport(
    bool IsValid,
    BarcodePrintQualityLevel Quality,
    string Summary,
    IReadOnlyList<string> Details,
    BarcodeMatrix? Matrix,
    BarcodePrintSizingResult? Sizing)
{
    public string ToDisplayText()
    {
        if (Details.Count == 0)
        {
            return Summary;
        }

        return Summary + "\n" + string.Join("\n", Details.Select(detail => "• " + detail));
    }
}
