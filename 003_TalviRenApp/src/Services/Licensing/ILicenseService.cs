/*
 * The licence as the windows and the print service see it: the current state, the print gate and
 * the server operations of the About window.
 */
namespace TalviRen.App.Services.Licensing;

public interface ILicenseService
{
    event EventHandler? StateChanged;

    LicenseState CurrentState { get; }

    int? RemainingInitialPrints { get; }

    LicensePrintAccess GetPrintAccess(int requestedPrints = 1);

    void RecordSuccessfulPrint(int printedCopies = 1);

    Task<LicenseValidationResult> RefreshAsync(CancellationToken cancellationToken = default);

    Task<LicenseValidationResult> RequestLicenseAsync(string dealerPhone, CancellationToken cancellationToken = default);

    Task<LicenseValidationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);

    Task<LicenseValidationResult> DeactivateAsync(CancellationToken cancellationToken = default);
}
