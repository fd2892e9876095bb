/*
 * Supplies the PEM text of the public key embedded in the application resources, plus a Base64Url
 * decoder. A missing or blank resource throws instead of returning an empty key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Resources;

namespace TalviRen.App.Services.Licensing;

internal static class Base64Url
{
    public static byte[] Decode(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Maps the URL-safe characters back to standard Base64. It then pads the length to a
        // multiple of 4: a 6-character input gains two '=' characters.
        string padded = value.Replace('-', '+').Replace('_', '/');
        int remainder = padded.Length % 4;
        if (remainder != 0)
        {
            padded = padded.PadRight(padded.Length + (4 - remainder), '=');
        }

        return Convert.FromBase64String(padded);
    }
}

internal sealed class EmbeddedTrustedPublicKeyProvider : ITrustedPublicKeyProvider
{
    private static readonly Uri PublicKeyResourceUri = new("/TalviRen.App;component/Assets/Licensing/production-public.pem", UriKind.Relative);

    public Task<string> GetPublicKeyPemAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once, before the read. The read is synchronous, and the
        // returned task is already complete.
        cancellationToken.ThrowIfCancellationRequested();
        StreamResourceInfo? resource = Application.GetResourceStream(PublicKeyResourceUri);
        if (resource is null)
        {
            throw new FileNotFoundException("The embedded trusted licensing public key is missing.");
        }

        using Stream stream = resource.Stream;
        using var reader = new StreamReader(stream);
        string pem = reader.ReadToEnd();
        if (string.IsNullOrWhiteSpace(pem))
        {
            throw new InvalidDataException("The embedded trusted licensing public key is empty.");
        }

        return Task.FromResult(pem);
    }
}
