/*
 * Where the licence state, the signed session and the free-print usage of this machine are kept.
 */
namespace TalviRen.App.Services.Licensing;

internal interface ILicenseStore
{
    string? StoragePath { get; }

    LicenseState? Load();

    void Save(LicenseState state);

    void Clear();
}

internal interface ILicenseSessionStore
{
    LocalLicenseSession? Load();

    void Save(LocalLicenseSession session);

    void Clear();
}

internal interface ILicenseUsageStore
{
    LocalLicenseUsage? Load();

    void Save(LocalLicenseUsage usage);
}
