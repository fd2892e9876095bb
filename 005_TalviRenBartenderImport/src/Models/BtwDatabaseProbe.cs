/*
 * Read-only record of one database connection found in a label file: its name, type, source,
 * record set, query and the field names it exposes.
 */
namespace TalviRen.BartenderImport.Models;

public sealed class BtwDatabaseProbe
{
    public string ConnectionName { get; init; } = string.Empty;
    public string ConnectionType { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public string RecordSetName { get; init; } = string.Empty;
    public string SelectCommand { get; init; } = string.Empty;
    public bool? FirstRecordIsHeader { get; init; }
    public IReadOnlyList<string> Fields { get; init; } = Array.Empty<string>();
}
