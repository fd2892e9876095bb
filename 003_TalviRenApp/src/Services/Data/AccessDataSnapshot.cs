/*
 * Holds the fields and the per-record contexts read from a source, and both lists default to empty
 * rather than null.
 */
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

public sealed class AccessDataSnapshot
{
    public string ProviderName { get; init; } = string.Empty;

    public IReadOnlyList<DataFieldDefinition> Fields { get; init; } =
        new List<DataFieldDefinition>();

    public IReadOnlyList<VariableDataRecordContext> Records { get; init; } =
        new List<VariableDataRecordContext>();
}
