/*
 * Checks that a signed license certificate is genuine and was issued for this computer and
 * activation before its payload is trusted. Both public entry points fetch the trusted public key
 * from the provider, one blocking and one awaiting, then share one verification path. That path
 * rejects any algorithm other than RS256 and checks the RSA signature over the raw payload bytes.
 * Only after that does it read the JSON payload and compare its machine hash and activation id.
 * Every rejection is raised as a CryptographicException with a readable message.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TalviRen.App.Services.Licensing;

internal sealed class LicenseCertificateVerifier
{
    private readonly ITrustedPublicKeyProvider _publicKeyProvider;
    private readonly JsonSerializerOptions _jsonOptions;

    public LicenseCertificateVerifier(ITrustedPublicKeyProvider publicKeyProvider)
    {
        _publicKeyProvider = publicKeyProvider ?? throw new ArgumentNullException(nameof(publicKeyProvider));
        // Payload fields bind to property names regardless of letter case.
        _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }

    public LicenseCertificatePayload Verify(
        SignedCertificateEnvelope certificate,
        string expectedMachineHash,
        string expectedActivationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Blocks the calling thread until the provider returns the key; VerifyAsync is the form
        // for callers that can await.
        var publicKeyPem = _publicKeyProvider.GetPublicKeyPemAsync(cancellationToken).GetAwaiter().GetResult();
        return VerifyWithPublicKey(certificate, expectedMachineHash, expectedActivationId, publicKeyPem, cancellationToken);
    }

    public async Task<LicenseCertificatePayload> VerifyAsync(
        SignedCertificateEnvelope certificate,
        string expectedMachineHash,
        string expectedActivationId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var publicKeyPem = await _publicKeyProvider.GetPublicKeyPemAsync(cancellationToken).ConfigureAwait(false);
        return VerifyWithPublicKey(certificate, expectedMachineHash, expectedActivationId, publicKeyPem, cancellationToken);
    }

    private LicenseCertificatePayload VerifyWithPublicKey(
        SignedCertificateEnvelope certificate,
        string expectedMachineHash,
        string expectedActivationId,
        string publicKeyPem,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        cancellationToken.ThrowIfCancellationRequested();

        // The name is compared ignoring case, so "rs256" also passes, but only RS256 fits the
        // SHA-256 PKCS#1 check below.
        if (!string.Equals(certificate.Algorithm, "RS256", StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("The licensing certificate uses an unsupported signing algorithm.");
        }

        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            throw new CryptographicException("The trusted licensing public key is empty.");
        }

        // The signature covers these decoded bytes exactly, so it is checked on them before any
        // JSON parsing reads them.
        var payloadBytes = Base64Url.Decode(certificate.Payload);
        var signatureBytes = Base64Url.Decode(certificate.Signature);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);

        if (!rsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The licensing certificate signature is invalid.");
        }

        // Parsed from the same bytes that passed the signature check, so every field read here was
        // signed; a JSON null literal yields null.
        var payload = JsonSerializer.Deserialize<LicenseCertificatePayload>(payloadBytes, _jsonOptions);
        if (payload is null)
        {
            throw new CryptographicException("The licensing certificate payload is invalid.");
        }

        // Both ids are compared ignoring case, so values that differ only in letter case still
        // match.
        if (!string.Equals(payload.MachineHash, expectedMachineHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("The licensing certificate belongs to another computer.");
        }

        if (!string.Equals(payload.ActivationId, expectedActivationId, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("The licensing certificate belongs to another activation.");
        }

        return payload;
    }
}
