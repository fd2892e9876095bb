/*
 * Data types for delimited text: cell edits to write back, the result of a save, a full loaded
 * snapshot and a table-based preview.
 */
using System.Data;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Addresses one cell by source record number and column index, with the new text and the field
/// type it is written as.
/// </summary>
public sealed record DelimitedTextCellEdit(
    int SourceRecordNumber,
    int ColumnIndex,
    string Value,
    DataFieldType FieldType);

/// <summary>
/// Reports how many cells were written and the file's last write time after saving.
/// </summary>
public sealed record DelimitedTextDataSaveResult(
    int UpdatedCellCount,
    DateTimeOffset SourceLastWriteUtc);

public sealed class DelimitedTextDataSnapshot
{
    public required IReadOnlyList<DataFieldDefinition> Fields { get; init; }
    public required IReadOnlyList<VariableDataRecordContext> Records { get; init; }
    public int TotalDataRowCount { get; init; }
    public required DelimitedTextSettings EffectiveSettings { get; init; }
    public string EncodingDisplayName { get; init; } = string.Empty;
    public string DelimiterDisplayName { get; init; } = string.Empty;
}

/// <summary>
/// Unlike the snapshot, holds rows in a DataTable and keeps PreviewRowCount next to
/// TotalDataRowCount.
/// </summary>
public sealed class DelimitedTextDataPreview
{
    public required DataTable Table { get; init; }
    public required IReadOnlyList<DataFieldDefinition> Fields { get; init; }
    public int TotalDataRowCount { get; init; }
    public int PreviewRowCount { get; init; }
    public required DelimitedTextSettings EffectiveSettings { get; init; }
    public string EncodingDisplayName { get; init; } = string.Empty;
    public string DelimiterDisplayName { get; init; } = string.Empty;
}
