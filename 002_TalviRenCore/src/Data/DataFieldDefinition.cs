/*
 * Settable description of one data field: name, display name, type, ordinal, nullability (on by
 * default) and a read-only flag.
 */
namespace TalviRen.Core.Data;

public sealed class DataFieldDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public DataFieldType FieldType { get; set; }
    public bool IsNullable { get; set; } = true;
    public int Ordinal { get; set; }
    public bool IsReadOnly { get; set; }
}
