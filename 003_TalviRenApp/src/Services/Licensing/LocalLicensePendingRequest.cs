/*
 * Holds a dealer activation request's identifier, dealer phone and UTC request time.
 */
namespace TalviRen.App.Services.Licensing;

public sealed record LocalLicensePendingRequest
{
    public string RequestId { get; init; } = string.Empty;
    public string DealerPhone { get; init; } = string.Empty;
    public DateTimeOffset RequestedAtUtc { get; init; }
}
