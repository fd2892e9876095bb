/*
 * Shared wrapper for every licensing server reply: success flag, message, server time and typed
 * data.
 */
namespace TalviRen.App.Services.Licensing;

internal sealed record ApiEnvelope<TData>
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public DateTimeOffset? ServerTimeUtc { get; init; }

    public TData? Data { get; init; }
}
