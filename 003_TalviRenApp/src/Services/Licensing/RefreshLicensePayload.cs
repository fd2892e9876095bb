/*
 * Names an existing activation by id; its token may be null, unlike every other field.
 */
namespace TalviRen.App.Services.Licensing;

internal sealed record RefreshLicensePayload(
    string ActivationId,
    string? ActivationToken,
    string MachineCode,
    string MachineHash,
    string AppVersion);
