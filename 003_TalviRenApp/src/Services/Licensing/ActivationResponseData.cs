/*
 * Holds the outcome of a licence activation as an immutable record, with the device details and
 * the signed certificate nested as their own records.
 */
namespace TalviRen.App.Services.Licensing;

internal sealed record ActivationResponseData
{
    public string ActivationId { get; init; } = string.Empty;

    public string? ActivationToken { get; init; }

    public string? MaskedLicenseKey { get; init; }

    public string LicenseType { get; init; } = string.Empty;

    public string LicenseStatus { get; init; } = string.Empty;

    public string ProductEdition { get; init; } = string.Empty;

    public IReadOnlyList<string> FeatureFlags { get; init; } = Array.Empty<string>();

    public DateTimeOffset? ActivatedAtUtc { get; init; }

    public DateTimeOffset? ExpiresAtUtc { get; init; }

    public DateTimeOffset? LastValidationUtc { get; init; }

    /// <summary>
    /// Device and Certificate default to empty instances, so readers never get null for them when
    /// no value was set at init.
    /// </summary>
    public ActivationDeviceData Device { get; init; } = new();

    public SignedCertificateEnvelope Certificate { get; init; } = new();
}
