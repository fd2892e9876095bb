/*
 * Holds a payload and its signature, together with the algorithm, key id and schema version that
 * describe them.
 */
namespace TalviRen.App.Services.Licensing;

public sealed record SignedCertificateEnvelope
{
    public int SchemaVersion { get; init; }

    public string Algorithm { get; init; } = string.Empty;

    public string KeyId { get; init; } = string.Empty;

    public string Payload { get; init; } = string.Empty;

    public string Signature { get; init; } = string.Empty;
}
