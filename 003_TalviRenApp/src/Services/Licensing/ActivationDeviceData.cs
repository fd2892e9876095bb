/*
 * Identifies the device an activation belongs to; only DeviceName may be null.
 */
namespace TalviRen.App.Services.Licensing;

internal sealed record ActivationDeviceData
{
    public string Id { get; init; } = string.Empty;

    public string MachineCode { get; init; } = string.Empty;

    public string? DeviceName { get; init; }
}
