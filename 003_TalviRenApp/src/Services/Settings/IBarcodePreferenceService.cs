/*
 * Chooses the symbology a newly placed barcode starts with, from how often each symbology has been
 * used.
 */
using TalviRen.Core.Models;

namespace TalviRen.App.Services.Settings;

public interface IBarcodePreferenceService
{
    BarcodeSymbology GetPreferredSymbology();

    void RecordUsage(BarcodeSymbology symbology);

    void ReplaceUsage(BarcodeSymbology previousSymbology, BarcodeSymbology newSymbology);
}
