/*
 * Records for the data part of the licensing server's public-key and license-request replies,
 * filled by the server client's case-insensitive JSON reading.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalviRen.App.Services.Licensing;

/// <summary>
/// Strings default to empty, so a field missing from the reply reads as an empty string rather than
/// null.
/// </summary>
internal sealed record PublicKeyResponseData
{
    public string Algorithm { get; init; } = string.Empty;

    public string KeyId { get; init; } = string.Empty;

    public string PublicKeyPem { get; init; } = string.Empty;
}

internal sealed record LicenseRequestResponseData
{
    public string RequestId { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string DealerId { get; init; } = string.Empty;

    public string MachineCode { get; init; } = string.Empty;
}
