/*
 * Checks that SqlServerConnectionProfileStore saves a profile under an opaque reference and loads
 * it back, with Windows integrated sign-in as the mode when none is set. It also expects the
 * reference not to contain the database name, a path-like reference to be refused, and
 * LoadRequired to throw for an unknown reference.
 */
using TalviRen.App.Services.Data;
using Xunit;

namespace TalviRen.Tests.Data;

public sealed class SqlServerConnectionProfileStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talviren-sql-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SavedReferenceLoadsTheProfileAndUnknownReferencesAskToReconnect()
    {
        var store = new SqlServerConnectionProfileStore(_folder);
        var reference = store.Save(new SqlServerConnectionProfile
        {
            Server = "127.0.0.1,1433",
            Database = "Labels",
            Encrypt = false,
            TrustServerCertificate = true
        });

        Assert.True(store.TryLoad(reference, out var profile));
        Assert.Equal(("127.0.0.1,1433", "Labels", SqlServerAuthenticationMode.WindowsIntegrated, false, true),
            (profile.Server, profile.Database, profile.AuthenticationMode, profile.Encrypt, profile.TrustServerCertificate));
        Assert.DoesNotContain("Labels", reference);
        Assert.False(store.TryLoad("../" + reference, out _));
        // The reference is well formed at 32 characters but was never saved, so LoadRequired
        // throws instead of returning false.
        Assert.Throws<InvalidOperationException>(() => store.LoadRequired(new string('0', 32)));
    }
}
