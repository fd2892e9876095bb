/*
 * Reads Excel workbooks for the data source wizard, the runtime session and the Excel data
 * editor, and writes edited cells back. A password-encrypted .xlsx/.xlsm (an OLE compound file in
 * place of the usual zip package) is read through EncryptedExcelDataReaderService, which takes its
 * password from FileDataSourcePasswordStore; such a workbook cannot be edited. Any other workbook
 * is read with ExcelDataReader without a password, and its rows are named and typed by the same
 * rules as the encrypted reader. The editor's read also asks the Open XML SDK which cells hold
 * formulas, and saving changes only the edited cells of an .xlsx/.xlsm through the Open XML SDK,
 * in a copy that then replaces the workbook.
 */
using System.Globalization;
using System.IO;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// The wizard, the runtime session and the data editor all call through this interface.
/// ReadEditableData returns the SourceLastWriteUtc stamp, and SaveEdits expects that same stamp
/// back.
/// </summary>
public interface IExcelDataSourceService
{
    ExcelWorkbookInfo InspectWorkbook(string filePath);

    ExcelDataPreview ReadPreview(string filePath, string worksheetName, bool firstRowHasHeaders, int maximumPreviewRows);

    ExcelDataSnapshot ReadData(string filePath, string worksheetName, bool firstRowHasHeaders, int maximumDataRows);

    ExcelEditableData ReadEditableData(string filePath, string worksheetName, bool firstRowHasHeaders, int maxPreviewRows);

    ExcelDataSaveResult SaveEdits(
        string filePath,
        string worksheetName,
        bool firstRowHasHeaders,
        IReadOnlyList<ExcelCellEdit> edits,
        DateTimeOffset expectedSourceLastWriteUtc,
        RegionalFormatSettings regionalFormatting);
}

/// <summary>
/// Each read first checks for an encrypted package and hands that case to _encryptedReader. Plain
/// workbooks reuse that reader's static walk and builders, so both kinds of workbook name and type
/// fields alike.
/// </summary>
public sealed class PasswordAwareExcelDataSourceService : IExcelDataSourceService
{
    private static readonly byte[] CompoundFileSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    private readonly EncryptedExcelDataReaderService _encryptedReader = new();

    /// <summary>
    /// Runs once before first use and makes code-page encodings available, which ExcelDataReader
    /// needs for the text of legacy .xls workbooks on .NET.
    /// </summary>
    static PasswordAwareExcelDataSourceService()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// An .xlsx or .xlsm is a zip package; one that starts with the compound-file signature
    /// instead is an encrypted package. Missing files and other extensions give false.
    /// </summary>
    public static bool IsPasswordEncryptedWorkbook(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xlsm"))
        {
            return false;
        }

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var header = new byte[CompoundFileSignature.Length];
        // A file shorter than the signature reads fewer bytes and gives false instead of throwing.
        return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
            && header.AsSpan().SequenceEqual(CompoundFileSignature);
    }

    public ExcelWorkbookInfo InspectWorkbook(string filePath)
    {
        if (IsPasswordEncryptedWorkbook(filePath))
        {
            return _encryptedReader.InspectWorkbook(filePath);
        }

        ValidateFilePath(filePath);
        using var reader = OpenReader(filePath);
        var sheets = new List<ExcelWorksheetInfo>();
        do
        {
            // An unnamed sheet gets a name from its position, so the third sheet in the list
            // becomes "Sheet 3".
            var name = string.IsNullOrWhiteSpace(reader.Name) ? $"Sheet {sheets.Count + 1}" : reader.Name;
            var visibleState = reader.VisibleState ?? string.Empty;
            // An unknown (empty) state counts as visible; "hidden" and "veryhidden" both count as
            // hidden.
            var isHidden = visibleState.Length > 0 && !string.Equals(visibleState, "visible", StringComparison.OrdinalIgnoreCase);
            sheets.Add(new ExcelWorksheetInfo(name, isHidden, visibleState));
        }
        while (reader.NextResult());

        if (sheets.Count == 0)
        {
            throw new InvalidDataException("The Excel workbook does not contain any readable worksheets.");
        }

        // Only the extension decides SupportsEditing here, because encrypted workbooks have
        // already returned above.
        return new ExcelWorkbookInfo(Path.GetFullPath(filePath), sheets, IsEditableExtension(filePath));
    }

    public ExcelDataPreview ReadPreview(string filePath, string worksheetName, bool firstRowHasHeaders, int maximumPreviewRows)
    {
        if (IsPasswordEncryptedWorkbook(filePath))
        {
            return _encryptedReader.ReadPreview(filePath, worksheetName, firstRowHasHeaders, maximumPreviewRows);
        }

        maximumPreviewRows = Math.Clamp(maximumPreviewRows, 1, 5000);
        // One extra stored row is requested for the header. For example, 200 preview rows with
        // headers read 201 rows from the sheet.
        var source = ReadWorksheet(filePath, worksheetName, maximumPreviewRows + (firstRowHasHeaders ? 1 : 0));
        return EncryptedExcelDataReaderService.BuildPreview(source.Result, firstRowHasHeaders, maximumPreviewRows);
    }

    public ExcelDataSnapshot ReadData(string filePath, string worksheetName, bool firstRowHasHeaders, int maximumDataRows)
    {
        if (IsPasswordEncryptedWorkbook(filePath))
        {
            return _encryptedReader.ReadData(filePath, worksheetName, firstRowHasHeaders, maximumDataRows);
        }

        // The limit is clamped to 1..1,000,000, so 0 or a negative value loads one row.
        maximumDataRows = Math.Clamp(maximumDataRows, 1, 1_000_000);
        var source = ReadWorksheet(filePath, worksheetName, checked(maximumDataRows + (firstRowHasHeaders ? 1 : 0)));
        // The count comes from the walk's TotalNonEmptyRows, less one for the header, not from the
        // stored rows. A sheet with more rows than the limit therefore raises an error instead of
        // being cut off silently.
        var dataRowCount = CountDataRows(source.Result, firstRowHasHeaders);
        if (dataRowCount > maximumDataRows)
        {
            throw new InvalidDataException(
                $"The worksheet contains {dataRowCount:N0} data rows. " +
                $"TalviRen currently loads at most {maximumDataRows:N0} rows into one runtime data session.");
        }

        return EncryptedExcelDataReaderService.BuildSnapshot(source.Result, firstRowHasHeaders);
    }

    /// <summary>
    /// Reads at most maxPreviewRows data rows into a string table; TotalDataRowCount still counts
    /// every non-empty data row. Formula cells of the loaded rows become read-only cells.
    /// </summary>
    public ExcelEditableData ReadEditableData(string filePath, string worksheetName, bool firstRowHasHeaders, int maxPreviewRows)
    {
        EnsureEditable(filePath);
        // The stamp is taken before the read, so a write that lands during the read changes the
        // file's time and a later SaveEdits refuses.
        var lastWriteUtc = GetLastWriteUtc(filePath);
        maxPreviewRows = Math.Clamp(maxPreviewRows, 1, 1_000_000);
        var source = ReadWorksheet(filePath, worksheetName, checked(maxPreviewRows + (firstRowHasHeaders ? 1 : 0)));

        // The grid is the preview table of the stored rows; the row numbers after the header run
        // parallel to its rows.
        var preview = EncryptedExcelDataReaderService.BuildPreview(source.Result, firstRowHasHeaders, maxPreviewRows);
        // This marks every loaded row Unchanged, so edits made later in the grid show up as
        // Modified against this baseline.
        preview.Table.AcceptChanges();
        // Dropping the header's row number lines index i up with table row i. For example, stored
        // rows [1, 2, 3, 5] with headers give [2, 3, 5].
        var sourceRowNumbers = source.RowNumbers.Skip(firstRowHasHeaders && source.RowNumbers.Count > 0 ? 1 : 0).ToList();

        var loadedRows = sourceRowNumbers.ToHashSet();
        // Formula cells are kept only for rows in the grid and for columns that have a field, so
        // FormulaCellCount counts only cells the editor can show.
        var readOnlyCells = ReadFormulaCells(filePath, worksheetName)
            .Where(cell => loadedRows.Contains(cell.SourceRowNumber) && cell.ColumnIndex < preview.Fields.Count)
            .ToHashSet();

        return new ExcelEditableData
        {
            Table = preview.Table,
            Fields = preview.Fields,
            SourceRowNumbers = sourceRowNumbers,
            ReadOnlyCells = readOnlyCells,
            FormulaCellCount = readOnlyCells.Count,
            TotalDataRowCount = preview.TotalDataRowCount,
            UsedRangeText = preview.UsedRangeText,
            SourceLastWriteUtc = lastWriteUtc,
        };
    }

    /// <summary>
    /// Writes each edit into its own cell and leaves every other cell, formula and style as it
    /// was; formulas are marked for recalculation when the workbook is next opened.
    /// </summary>
    public ExcelDataSaveResult SaveEdits(
        string filePath,
        string worksheetName,
        bool firstRowHasHeaders,
        IReadOnlyList<ExcelCellEdit> edits,
        DateTimeOffset expectedSourceLastWriteUtc,
        RegionalFormatSettings regionalFormatting)
    {
        ArgumentNullException.ThrowIfNull(edits);
        EnsureEditable(filePath);

        var lastWriteUtc = GetLastWriteUtc(filePath);
        // The stamp must match exactly; any later write to the file, by any program, makes the
        // save fail before anything is copied.
        if (lastWriteUtc != expectedSourceLastWriteUtc)
        {
            throw new InvalidOperationException(
                "The Excel workbook was changed by another program after it was loaded. " +
                "Reload the data and make the changes again.");
        }

        // With no edits the workbook is not touched, and its current stamp is returned.
        if (edits.Count == 0)
        {
            return new ExcelDataSaveResult(0, lastWriteUtc);
        }

        // A null regionalFormatting falls back to the current culture when parsing edited values.
        var culture = regionalFormatting?.CreateCulture() ?? CultureInfo.CurrentCulture;
        var fullPath = Path.GetFullPath(filePath);
        // The temporary copy sits next to the workbook, so File.Move replaces it within the same
        // folder; the Guid keeps parallel saves apart.
        var temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var updatedCells = new HashSet<ExcelCellCoordinate>();
        try
        {
            // All writes go to the copy. If any edit throws, the finally block deletes the copy
            // and the workbook stays as it was.
            File.Copy(fullPath, temporaryPath);
            using (var document = SpreadsheetDocument.Open(temporaryPath, true))
            {
                var workbookPart = document.WorkbookPart
                    ?? throw new InvalidDataException("The Excel workbook has no workbook part.");
                // FindWorksheetPart matches the sheet name case-sensitively, so the name must be
                // exactly as InspectWorkbook reported it.
                var sheetData = FindWorksheetPart(workbookPart, worksheetName).Worksheet?.GetFirstChild<SheetData>()
                    ?? throw new InvalidDataException($"The worksheet '{worksheetName}' has no cell data.");

                foreach (var edit in edits)
                {
                    // Row numbers are one-based and column indexes zero-based, matching
                    // ExcelCellCoordinate.
                    if (edit.SourceRowNumber < 1 || edit.ColumnIndex < 0)
                    {
                        throw new InvalidOperationException("An edited cell is not mapped to a worksheet row. Reload the data.");
                    }

                    var cell = GetOrCreateCell(sheetData, (uint)edit.SourceRowNumber, edit.ColumnIndex);
                    // Formulas are checked again on the copy being saved, which also stops edits
                    // that ReadOnlyCells would not have excluded.
                    if (cell.CellFormula is not null)
                    {
                        throw new InvalidOperationException(
                            $"Excel cell {cell.CellReference} contains a formula and cannot be changed in TalviRen.");
                    }

                    WriteCellValue(cell, edit.Value ?? string.Empty, edit.FieldType, culture);
                    // Coordinates are counted as a set, so two edits to one cell count once and
                    // the later value wins. For example, edits at (2,0), (2,0) and (3,1) report 2.
                    updatedCells.Add(new ExcelCellCoordinate(edit.SourceRowNumber, edit.ColumnIndex));
                }

                var workbook = workbookPart.Workbook
                    ?? throw new InvalidDataException("The Excel workbook has no workbook part.");
                workbook.CalculationProperties ??= new CalculationProperties();
                // Cached formula results are not recomputed here, so Excel is told to recalculate
                // the whole workbook when it next opens it.
                workbook.CalculationProperties.FullCalculationOnLoad = true;
            }

            // The move comes after the using block, so the package is flushed and closed before it
            // replaces the workbook.
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this deletes only a
            // copy left behind by a failure.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        // The stamp is read after the replace, so the caller can pass it as the expected stamp of
        // its next save.
        return new ExcelDataSaveResult(updatedCells.Count, GetLastWriteUtc(fullPath));
    }

    /// <summary>
    /// The encrypted reader's walk on a reader opened without a password, keeping each stored row's
    /// one-based worksheet row number.
    /// </summary>
    private static WorksheetRows ReadWorksheet(string filePath, string worksheetName, int maximumStoredRows)
    {
        ValidateFilePath(filePath);
        if (string.IsNullOrWhiteSpace(worksheetName))
        {
            throw new ArgumentException("Choose an Excel worksheet.", nameof(worksheetName));
        }

        using var reader = OpenReader(filePath);
        var rowNumbers = new List<int>();
        // The walk fills rowNumbers with one number per stored row. A null result means no sheet
        // has that name.
        var result = EncryptedExcelDataReaderService.ReadWorksheet(reader, worksheetName, maximumStoredRows, rowNumbers)
            ?? throw new InvalidDataException($"The worksheet '{worksheetName}' was not found in the workbook.");
        return new WorksheetRows(result, rowNumbers);
    }

    private static IExcelDataReader OpenReader(string filePath)
    {
        // Sharing read, write and delete lets the workbook be read while another program holds it
        // open.
        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            // With LeaveOpen false the reader owns the stream. The catch disposes the stream
            // itself because no reader owns it yet.
            return ExcelReaderFactory.CreateReader(fileStream, new ExcelReaderConfiguration { LeaveOpen = false });
        }
        catch (Exception ex)
        {
            fileStream.Dispose();
            throw new InvalidDataException(
                $"The Excel workbook could not be opened. Reader detail: {ex.GetType().Name}: {ex.Message.Trim()}",
                ex);
        }
    }

    private static IReadOnlyList<ExcelCellCoordinate> ReadFormulaCells(string filePath, string worksheetName)
    {
        var formulaCells = new List<ExcelCellCoordinate>();
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The document is opened read-only (false), only to find formula elements.
        using var document = SpreadsheetDocument.Open(stream, false);
        var workbookPart = document.WorkbookPart
            ?? throw new InvalidDataException("The Excel workbook has no workbook part.");
        var sheetData = FindWorksheetPart(workbookPart, worksheetName).Worksheet?.GetFirstChild<SheetData>();
        if (sheetData is null)
        {
            return formulaCells;
        }

        uint rowNumber = 0;
        foreach (var row in sheetData.Elements<Row>())
        {
            // The row index attribute is optional in Open XML; a row without one follows the
            // previous row. For example, rows marked 2, none and 5 are read as 2, 3 and 5.
            rowNumber = row.RowIndex?.Value ?? rowNumber + 1;
            var columnIndex = -1;
            foreach (var cell in row.Elements<Cell>())
            {
                // A cell without a usable reference takes the column after the previous cell.
                // Starting at -1 makes a first such cell column 0.
                columnIndex = GetColumnIndex(cell.CellReference?.Value) ?? columnIndex + 1;
                if (cell.CellFormula is not null)
                {
                    formulaCells.Add(new ExcelCellCoordinate((int)rowNumber, columnIndex));
                }
            }
        }

        return formulaCells;
    }

    private static WorksheetPart FindWorksheetPart(WorkbookPart workbookPart, string worksheetName)
    {
        // The comparison is ordinal, so "Sheet1" does not match "sheet1".
        var sheet = workbookPart.Workbook?.Sheets?.Elements<Sheet>()
            .FirstOrDefault(item => string.Equals(item.Name?.Value, worksheetName, StringComparison.Ordinal));
        if (sheet?.Id?.Value is not { } relationshipId)
        {
            throw new InvalidDataException($"The worksheet '{worksheetName}' was not found in the workbook.");
        }

        return (WorksheetPart)workbookPart.GetPartById(relationshipId);
    }

    /// <summary>
    /// Finds the cell by its position, inserting the row and the cell in worksheet order when the
    /// edited cell was empty and not stored.
    /// </summary>
    private static Cell GetOrCreateCell(SheetData sheetData, uint rowNumber, int columnIndex)
    {
        Row? row = null;
        uint currentRowNumber = 0;
        foreach (var candidate in sheetData.Elements<Row>())
        {
            // The same row numbering rule as ReadFormulaCells, so both methods agree on which
            // element is a given worksheet row.
            currentRowNumber = candidate.RowIndex?.Value ?? currentRowNumber + 1;
            if (currentRowNumber == rowNumber)
            {
                row = candidate;
                break;
            }

            if (currentRowNumber > rowNumber)
            {
                // Rows must stay in ascending order, so a missing row goes in before the first row
                // with a higher number.
                row = sheetData.InsertBefore(new Row { RowIndex = rowNumber }, candidate);
                break;
            }
        }

        // This covers an empty SheetData and a row beyond every stored row.
        row ??= sheetData.AppendChild(new Row { RowIndex = rowNumber });

        // The new cell carries an explicit reference built from the column letters and the row
        // number.
        var reference = EncryptedExcelDataReaderService.GetColumnLetters(columnIndex) + rowNumber.ToString(CultureInfo.InvariantCulture);
        var currentColumnIndex = -1;
        foreach (var candidate in row.Elements<Cell>())
        {
            // Cells are located by the same fallback rule as ReadFormulaCells. A missing cell is
            // inserted before the first higher column, or appended.
            currentColumnIndex = GetColumnIndex(candidate.CellReference?.Value) ?? currentColumnIndex + 1;
            if (currentColumnIndex == columnIndex)
            {
                return candidate;
            }

            if (currentColumnIndex > columnIndex)
            {
                return row.InsertBefore(new Cell { CellReference = reference }, candidate);
            }
        }

        return row.AppendChild(new Cell { CellReference = reference });
    }

    /// <summary>
    /// Numbers, booleans and dates are stored as Excel values when the text parses for the field's
    /// type (regional format first, then invariant); anything else is stored as text. An empty
    /// value clears the cell and keeps its style.
    /// </summary>
    private static void WriteCellValue(Cell cell, string value, DataFieldType fieldType, CultureInfo culture)
    {
        // All three are cleared so that an earlier value type (inline string, boolean) cannot
        // linger; the style index is left as it was.
        cell.CellValue = null;
        cell.InlineString = null;
        cell.DataType = null;

        if (value.Length == 0)
        {
            return;
        }

        // Integer fields take decimals as well. The regional format is tried before invariant:
        // with a comma-decimal culture, "1,5" parses regionally as 1.5, and "1.5" fails there but
        // parses as invariant.
        if (fieldType is DataFieldType.Integer or DataFieldType.Decimal
            && (decimal.TryParse(value, NumberStyles.Float, culture, out var number)
                || decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)))
        {
            // The value is written with invariant formatting and no DataType, so it is stored as a
            // number with a dot separator.
            cell.CellValue = new CellValue(number.ToString(CultureInfo.InvariantCulture));
            return;
        }

        // bool.TryParse accepts only "true" or "false" in any letter case, so "1" or "yes" is
        // stored as text.
        if (fieldType == DataFieldType.Boolean && bool.TryParse(value.Trim(), out var flag))
        {
            cell.DataType = CellValues.Boolean;
            cell.CellValue = new CellValue(flag ? "1" : "0");
            return;
        }

        if (fieldType == DataFieldType.DateTime
            && (DateTime.TryParse(value, culture, DateTimeStyles.AllowWhiteSpaces, out var dateTime)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime)))
        {
            // The date is stored as an OLE Automation serial number, days as a double, with noon
            // adding 0.5. "R" keeps full precision. No number format is set, so the existing cell
            // style decides how it is shown.
            cell.CellValue = new CellValue(dateTime.ToOADate().ToString("R", CultureInfo.InvariantCulture));
            return;
        }

        cell.DataType = CellValues.InlineString;
        // An inline string avoids changing the shared string table, and Preserve keeps leading and
        // trailing spaces.
        cell.InlineString = new InlineString(new Text(value) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// Reads the column letters of a reference such as "BC12" as a zero-based index (54); null when
    /// there is no reference.
    /// </summary>
    private static int? GetColumnIndex(string? cellReference)
    {
        if (string.IsNullOrEmpty(cellReference))
        {
            return null;
        }

        var value = 0;
        foreach (var character in cellReference)
        {
            if (!char.IsAsciiLetter(character))
            {
                break;
            }

            // Letters count in base 26 with A as 1, and the loop stops at the first digit. For
            // example, "BC12" gives 2*26+3 = 55, returned as 54.
            value = (value * 26) + (char.ToUpperInvariant(character) - 'A' + 1);
        }

        // A reference with no leading letters gives null, and callers then fall back to the
        // previous column plus one.
        return value == 0 ? null : value - 1;
    }

    private static int CountDataRows(EncryptedExcelDataReaderService.WorksheetReadResult source, bool firstRowHasHeaders)
    {
        // For example, 12 non-empty rows with headers give 11 data rows; an empty sheet gives 0
        // rather than -1.
        return Math.Max(0, source.TotalNonEmptyRows - (firstRowHasHeaders && source.TotalNonEmptyRows > 0 ? 1 : 0));
    }

    private static void EnsureEditable(string filePath)
    {
        ValidateFilePath(filePath);
        // The encrypted check comes before the extension check because an encrypted workbook still
        // has an editable .xlsx or .xlsm extension.
        if (IsPasswordEncryptedWorkbook(filePath))
        {
            throw new NotSupportedException(
                "This Excel workbook is encrypted with a password. TalviRen can read it but cannot edit it.");
        }

        if (!IsEditableExtension(filePath))
        {
            throw new NotSupportedException("Editing Excel data covers .xlsx and .xlsm workbooks.");
        }
    }

    /// <summary>
    /// .xls and any other extension are read only; this also sets
    /// ExcelWorkbookInfo.SupportsEditing.
    /// </summary>
    private static bool IsEditableExtension(string filePath)
    {
        return Path.GetExtension(filePath).ToLowerInvariant() is ".xlsx" or ".xlsm";
    }

    private static DateTimeOffset GetLastWriteUtc(string filePath)
    {
        // The file time is wrapped with a zero offset, so stamps compare exactly in SaveEdits.
        return new DateTimeOffset(File.GetLastWriteTimeUtc(filePath), TimeSpan.Zero);
    }

    private static void ValidateFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Choose an Excel workbook.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("The Excel workbook could not be found.", filePath);
        }
    }

    /// <summary>
    /// Pairs the walk's result with the worksheet row number of each stored row, in the same order.
    /// </summary>
    private sealed record WorksheetRows(
        EncryptedExcelDataReaderService.WorksheetReadResult Result,
        IReadOnlyList<int> RowNumbers);
}
