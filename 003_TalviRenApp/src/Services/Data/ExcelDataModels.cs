/*
 * Data types for Excel workbooks: the workbook and worksheet lists shown by the wizard, a
 * table-based preview, a full snapshot of records, the editable table with its workbook row
 * numbers and read-only formula cells, cell edits to write back and the result of a save.
 */
using System.Data;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// SupportsEditing is false for encrypted workbooks and for .xls files, which are only read.
/// </summary>
public sealed record ExcelWorkbookInfo(
    string FullPath,
    IReadOnlyList<ExcelWorksheetInfo> Worksheets,
    bool SupportsEditing);

/// <summary>
/// VisibleState is the reader's sheet state ("visible", "hidden", "veryhidden"), or empty when it
/// is not known. The wizard's list shows the record directly, so ToString gives the name.
/// </summary>
public sealed record ExcelWorksheetInfo(string Name, bool IsHidden, string VisibleState)
{
    public override string ToString() => Name;
}

public sealed class ExcelDataPreview
{
    public required DataTable Table { get; init; }
    public required IReadOnlyList<DataFieldDefinition> Fields { get; init; }
    public int TotalDataRowCount { get; init; }
    public int PreviewRowCount { get; init; }
    public string UsedRangeText { get; init; } = string.Empty;
}

public sealed class ExcelDataSnapshot
{
    public required IReadOnlyList<DataFieldDefinition> Fields { get; init; }
    public required IReadOnlyList<VariableDataRecordContext> Records { get; init; }
    public int TotalDataRowCount { get; init; }
    public string UsedRangeText { get; init; } = string.Empty;
}

/// <summary>
/// SourceRowNumbers runs parallel to the table rows and holds one-based worksheet row numbers.
/// ReadOnlyCells holds the formula cells, addressed by worksheet row number and column index.
/// </summary>
public sealed class ExcelEditableData
{
    public required DataTable Table { get; init; }
    public required IReadOnlyList<DataFieldDefinition> Fields { get; init; }
    public required IReadOnlyList<int> SourceRowNumbers { get; init; }
    public required IReadOnlySet<ExcelCellCoordinate> ReadOnlyCells { get; init; }
    public int FormulaCellCount { get; init; }
    public int TotalDataRowCount { get; init; }
    public string UsedRangeText { get; init; } = string.Empty;
    public DateTimeOffset SourceLastWriteUtc { get; init; }
}

public readonly record struct ExcelCellCoordinate(int SourceRowNumber, int ColumnIndex);

public sealed record ExcelCellEdit(
    int SourceRowNumber,
    int ColumnIndex,
    string Value,
    DataFieldType FieldType);

public sealed record ExcelDataSaveResult(
    int UpdatedCellCount,
    DateTimeOffset SourceLastWriteUtc);
