/*
 * Data shapes for editing Access rows: a loaded table with per-field storage details and its
 * editability, each row's original and key values, and edits that identify a row by typed key
 * values and carry its changed cells. These types only hold data and define no loading or saving
 * logic.
 */
using System.Data;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

public sealed class AccessEditableRow
{
    public required IReadOnlyDictionary<string, string?> OriginalValues { get; init; }

    public required IReadOnlyDictionary<string, string> KeyValues { get; init; }
}

/// <summary>
/// A key part carries its value as text together with both the logical field type and the storage
/// type name.
/// </summary>
public sealed record AccessKeyValue(
    string Name,
    string CanonicalValue,
    DataFieldType FieldType,
    string StorageType);

public sealed class AccessEditableData
{
    public required DataTable Table { get; init; }

    public required IReadOnlyList<AccessEditableField> Fields { get; init; }

    public required IReadOnlyList<AccessEditableRow> Rows { get; init; }

    /// <summary>
    /// Unlike the other members, this one can be set after construction.
    /// </summary>
    public DateTimeOffset SourceLastWriteUtc { get; set; }

    public bool IsEditable { get; init; }

    public string ProviderName { get; init; } = string.Empty;

    public string DataSetName { get; init; } = string.Empty;

    public string DataSetKind { get; init; } = string.Empty;

    public string EditabilityMessage { get; init; } = string.Empty;
}

public sealed class AccessEditableField
{
    public string Name { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public DataFieldType FieldType { get; init; }

    public string StorageType { get; init; } = "Unknown";

    /// <summary>
    /// By default the provider type and storage type are marked unknown, and the field is treated
    /// as nullable.
    /// </summary>
    public int ProviderType { get; init; } = -1;

    public int ColumnSize { get; init; }

    public bool IsNullable { get; init; } = true;

    public bool IsLong { get; init; }

    public int Ordinal { get; init; }

    public bool IsPrimaryKey { get; init; }

    public bool IsAutoIncrement { get; init; }

    public bool IsReadOnly { get; init; }
}

public sealed class AccessRowEdit
{
    public int RowIndex { get; init; }

    public required IReadOnlyList<AccessKeyValue> KeyValues { get; init; }

    public required IReadOnlyList<AccessCellEdit> Cells { get; init; }
}

/// <summary>
/// One changed cell: the text typed in the grid, the canonical value the row was loaded with
/// (null for a database null), and the field's types.
/// </summary>
public sealed record AccessCellEdit(
    string FieldName,
    string Value,
    string? OriginalCanonicalValue,
    DataFieldType FieldType,
    string StorageType,
    bool IsNullable);
