/*
 * Supplies the PEM public key that licence certificates must be signed with.
 */
namespace TalviRen.App.Services.Licensing;

internal interface ITrustedPublicKeyProvider
{
    Task<string> GetPublicKeyPemAsync(CancellationToken cancellationToken = default);
}
