/*
 * Counts the free initial prints of this machine and whether a licence was ever activated on it.
 */
using System.Text.Json.Serialization;

namespace TalviRen.App.Services.Licensing;

public sealed record LocalLicenseUsage
{
    public int SchemaVersion { get; init; } = 1;
    public string MachineCode { get; init; } = string.Empty;
    public DateTimeOffset FirstSeenUtc { get; init; }
    public int InitialPrintLimit { get; init; }
    public int InitialPrintsUsed { get; init; }
    public bool HasEverActivatedLicense { get; init; }
    public DateTimeOffset? LastSuccessfulPrintUtc { get; init; }
    public DateTimeOffset? FirstActivatedUtc { get; init; }

    [JsonIgnore]
    public int RemainingInitialPrints => Math.Max(0, InitialPrintLimit - InitialPrintsUsed);
}
