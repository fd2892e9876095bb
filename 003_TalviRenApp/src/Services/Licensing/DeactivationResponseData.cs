/*
 * Holds a deactivation result as an immutable record; DeactivatedAtUtc stays null unless a time
 * was set.
 */
namespace TalviRen.App.Services.Licensing;

internal sealed record DeactivationResponseData
{
    public string ActivationId { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public DateTimeOffset? DeactivatedAtUtc { get; init; }
}
