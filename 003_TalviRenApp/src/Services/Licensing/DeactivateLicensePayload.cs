/*
 * Names the activation to release from this machine, with the reason given.
 */
namespace TalviRen.App.Services.Licensing;

internal sealed record DeactivateLicensePayload(
    string ActivationId,
    string? ActivationToken,
    string MachineCode,
    string MachineHash,
    string? Reason);
