using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalviRen.App.Services.Licensing;

/// <summary>
/// Represents the public data fields carried by an offline License Certificate.
/// </summary>
public sealed record LicenseCertificatePayload
{
    /// <summary>
    /// Gets the schema version used when the certificate body was serialized.
    /// </summary>
    [JsonPropertyName("SchemaVersion")]
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Gets the unique identifier assigned to this signed certificate.
    /// </summary>
    [JsonPropertyName("CertificateId")]
    public string CertificateId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the license identifier that this certificate represents.
    /// </summary>
    [JsonPropertyName("LicenseId")]
    public string LicenseId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the server-side activation identifier associated with the machine.
    /// </summary>
    [JsonPropertyName("ActivationId")]
    public string ActivationId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the hash bound to the activated machine.
    /// </summary>
    [JsonPropertyName("MachineHash")]
    public string MachineHash { get; init; } = string.Empty;

    /// <summary>
    /// Gets the user-visible machine code bound to this certificate.
    /// </summary>
    [JsonPropertyName("MachineCode")]
    public string MachineCode { get; init; } = string.Empty;

    /// <summary>
    /// Gets the product or subscription type covered by this certificate.
    /// </summary>
    [JsonPropertyName("LicenseType")]
    public string LicenseType { get; init; } = string.Empty;

    /// <summary>
    /// Gets the effective license status at the time of signing.
    /// </summary>
    [JsonPropertyName("LicenseStatus")]
    public string LicenseStatus { get; init; } = string.Empty;

    /// <summary>
    /// Gets the edition granted by this certificate.
    /// </summary>
    [JsonPropertyName("ProductEdition")]
    public string ProductEdition { get; init; } = string.Empty;

    /// <summary>
    /// Gets the feature flags included in this certificate.
    /// </summary>
    [JsonPropertyName("FeatureFlags")]
    public IReadOnlyList<string> FeatureFlags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the UTC timestamp when the server issued the certificate.
    /// </summary>
    [JsonPropertyName("IssuedAtUtc")]
    public DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when this machine activation became valid.
    /// </summary>
    [JsonPropertyName("ActivatedAtUtc")]
    public DateTimeOffset? ActivatedAtUtc { get; init; }

    /// <summary>
    /// Gets the UTC expiry for subscription licenses, or <c>null</c> for lifetime licenses.
    /// </summary>
    [JsonPropertyName("ExpiresAtUtc")]
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>
    /// Gets the UTC timestamp after which the application should ask the server for refresh.
    /// </summary>
    [JsonPropertyName("RefreshAfterUtc")]
    public DateTimeOffset RefreshAfterUtc { get; init; }

    /// <summary>
    /// Gets the number of days the application may allow offline use if refresh is unavailable.
    /// </summary>
    [JsonPropertyName("OfflineGraceDays")]
    public int OfflineGraceDays { get; init; }
}
