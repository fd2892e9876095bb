/*
 * The signed certificate of an online activation with its activation id and token, as stored on
 * this machine. Only schema version 1 is loaded.
 */
namespace TalviRen.App.Services.Licensing;

public sealed record LocalLicenseSession
{
    public int SchemaVersion { get; init; } = 1;
    public SignedCertificateEnvelope? Certificate { get; init; }
    public string ActivationId { get; init; } = string.Empty;
    public string ActivationToken { get; init; } = string.Empty;
    public string? MaskedLicenseKey { get; init; }
    public LocalLicensePendingRequest? PendingRequest { get; init; }
    public DateTimeOffset? LastObservedUtc { get; init; }
}
