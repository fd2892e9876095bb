/*
 * Checks that LicenseCertificateVerifier rejects a signed certificate envelope before trusting its
 * payload. The HS256 algorithm name is refused outright, and an RS256 envelope carrying random
 * signature bytes fails verification against a freshly made public key.
 */
using System.Security.Cryptography;
using System.Text;
using TalviRen.App.Services.Licensing;
using Xunit;

namespace TalviRen.Tests.Licensing;

public sealed class LicenseCertificateVerifierTests
{
    [Theory]
    [InlineData("HS256", "unsupported signing algorithm")]
    [InlineData("RS256", "signature is invalid")]
    public void RefusesWrongAlgorithmAndBadSignature(string algorithm, string expectedMessage)
    {
        var verifier = new LicenseCertificateVerifier(new ThrowawayPublicKeyProvider());
        var payload = Encoding.UTF8.GetBytes("{\"ActivationId\":\"act-1\",\"MachineHash\":\"abc\",\"LicenseType\":\"perpetual\",\"LicenseStatus\":\"active\"}");
        var certificate = new SignedCertificateEnvelope
        {
            SchemaVersion = 1,
            Algorithm = algorithm,
            KeyId = "test",
            Payload = Base64UrlEncode(payload),
            Signature = Base64UrlEncode(RandomNumberGenerator.GetBytes(256))
        };

        // The machine hash and activation id passed in match the payload, so only the algorithm or
        // the signature can cause the failure.
        var exception = Assert.Throws<CryptographicException>(() => verifier.Verify(certificate, "abc", "act-1"));
        Assert.Contains(expectedMessage, exception.Message);
    }

    /// <summary>
    /// Produces unpadded URL-safe Base64: padding is trimmed, and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
