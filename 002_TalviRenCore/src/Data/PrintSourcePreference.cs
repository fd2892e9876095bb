/*
 * What to print; VariableDataDefinition defaults to the current label rather than data records.
 */
namespace TalviRen.Core.Data;

public enum PrintSourcePreference
{
    CurrentLabel,
    DataRecords
}
