/*
 * Holds the saved licence record as an immutable record whose stored fields are serialized with
 * System.Text.Json. The remaining-days, online-activation and grace-end values are worked out
 * again on each read and kept out of the JSON. The factory builds the starting state for an
 * unactivated machine. Check outcomes wrap a state with a success flag, a message and an optional
 * request payload.
 */
using System.Text.Json.Serialization;

namespace TalviRen.App.Services.Licensing;

public sealed record LicenseState
{
    /// <summary>
    /// A new record takes this value by default, and JSON that has no SchemaVersion field also ends
    /// up with it.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public LicenseType LicenseType { get; init; }
    public LicenseStatus Status { get; init; }
    public string MachineCode { get; init; } = string.Empty;
    public string? LicenseId { get; init; }
    public string? ActivationId { get; init; }
    public string? ActivationToken { get; init; }
    public string? MaskedLicenseKey { get; init; }
    public string? ProductEdition { get; init; }
    public IReadOnlyList<string> FeatureFlags { get; init; } = Array.Empty<string>();
    public string? DealerPhone { get; init; }
    public string? RequestId { get; init; }
    public DateTimeOffset? RequestedAtUtc { get; init; }
    public DateTimeOffset? ActivatedAtUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public DateTimeOffset? LastValidationUtc { get; init; }
    public DateTimeOffset? LastTrustedServerUtc { get; init; }
    public DateTimeOffset? RefreshAfterUtc { get; init; }
    public int OfflineGraceDays { get; init; }
    public string? CertificatePayload { get; init; }
    public string? CertificateSignature { get; init; }
    public string? CertificateKeyId { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// Partial days round up and a past expiry is clamped to zero. For example, 2.3 days left gives
    /// 3 and an expiry yesterday gives 0. The value is null when no expiry is set, and it is read
    /// from the current UTC clock on each access.
    /// </summary>
    [JsonIgnore]
    public int? RemainingDays =>
        ExpiresAtUtc is null
            ? null
            : Math.Max(0, (int)Math.Ceiling((ExpiresAtUtc.Value - DateTimeOffset.UtcNow).TotalDays));
    [JsonIgnore]
    public bool HasOnlineActivation => !string.IsNullOrWhiteSpace(ActivationId) && !string.IsNullOrWhiteSpace(ActivationToken);
    /// <summary>
    /// The grace period ends OfflineGraceDays after the last trusted server time, so 7 days gives
    /// that time plus 7 days. The value is null when there is no trusted time or the grace days are
    /// zero or less.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? OfflineGraceUntilUtc =>
        LastTrustedServerUtc is not null && OfflineGraceDays > 0
            ? LastTrustedServerUtc.Value.AddDays(OfflineGraceDays)
            : null;

    public static LicenseState CreateNotActivated(string machineCode)
        => new()
        {
            MachineCode = machineCode,
            LicenseType = LicenseType.UnlicensedTrial,
            Status = LicenseStatus.NotActivated,
            Message = "TalviRen is not activated."
        };
}

public sealed record LicenseValidationResult(bool Success, string Message, LicenseState State, string? RequestPayload = null)
{
    public static LicenseValidationResult Completed(string message, LicenseState state, string? requestPayload = null)
        => new(true, message, state, requestPayload);

    public static LicenseValidationResult Failed(string message, LicenseState state)
        => new(false, message, state);
}
