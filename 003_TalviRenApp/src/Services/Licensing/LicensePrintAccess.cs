/*
 * Immutable answer to whether printing may go ahead, with watermark settings, remaining initial
 * prints and a message for the user.
 */
namespace TalviRen.App.Services.Licensing;

public sealed record LicensePrintAccess(
    bool CanPrint,
    bool RequiresWatermark,
    string? WatermarkText,
    int? RemainingInitialPrints,
    string? Message)
{
    public static LicensePrintAccess Allowed(
        bool requiresWatermark,
        string? watermarkText,
        int? remainingInitialPrints,
        string message)
    {
        return new LicensePrintAccess(
            CanPrint: true,
            RequiresWatermark: requiresWatermark,
            WatermarkText: watermarkText,
            RemainingInitialPrints: remainingInitialPrints,
            Message: message);
    }

    /// <summary>
    /// A blocked result never carries a watermark: RequiresWatermark is false and WatermarkText is
    /// null.
    /// </summary>
    public static LicensePrintAccess Blocked(int? remainingInitialPrints, string message)
    {
        return new LicensePrintAccess(
            CanPrint: false,
            RequiresWatermark: false,
            WatermarkText: null,
            RemainingInitialPrints: remainingInitialPrints,
            Message: message);
    }
}
