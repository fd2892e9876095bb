/*
 * Pairs a license key with this machine's code, hash and device details.
 */
namespace TalviRen.App.Services.Licensing;

internal sealed record ActivateLicensePayload(
    string LicenseKey,
    string MachineCode,
    string MachineHash,
    string DeviceName,
    string OsVersion,
    string AppVersion);
