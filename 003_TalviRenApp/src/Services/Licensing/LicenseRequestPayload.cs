/*
 * Groups the machine code and hash, dealer phone, requested license type, and device, OS and app
 * details for one license request.
 */
namespace TalviRen.App.Services.Licensing;

internal sealed record LicenseRequestPayload(
    string MachineCode,
    string MachineHash,
    string DealerPhone,
    string RequestedLicenseType,
    string DeviceName,
    string OsVersion,
    string AppVersion);
