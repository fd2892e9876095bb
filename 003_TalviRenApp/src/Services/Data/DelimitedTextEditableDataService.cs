/*
 * Reads password-protected .xlsx and .xlsm workbooks through ExcelDataReader and turns one
 * worksheet into either a string preview table or a list of variable-data records with inferred
 * field types. Every public call validates the path and opens a fresh reader from the start, so no
 * reader or stream is kept between calls. ReadWorksheet walks the sheets by name, converts each
 * cell to a display string plus a type, and drops empty cells and rows. BuildPreview and
 * BuildSnapshot then share CreateFieldNames and MergeFieldType to name and type the columns the
 * same way. The file also declares a plain data holder for editable delimited-text content.
 */
using System.Data;
using System.IO;
using System.Text;
using ExcelDataReader;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Init-only container with no logic of its own; the required members must be set in the object
/// initializer, while the counts, timestamp and display names fall back to zero, default and empty
/// string.
/// </summary>
public sealed class DelimitedTextEditableData
{
    public required DataTable Table { get; init; }

    public required IReadOnlyList<DataFieldDefinition> Fields { get; init; }

    public required IReadOnlyList<int> SourceRecordNumbers { get; init; }

    public int TotalDataRowCount { get; init; }

    public DateTimeOffset SourceLastWriteUtc { get; init; }

    public required DelimitedTextSettings EffectiveSettings { get; init; }

    public string EncodingDisplayName { get; init; } = string.Empty;

    public string DelimiterDisplayName { get; init; } = string.Empty;
}

internal sealed class EncryptedExcelDataReaderService
{
    /// <summary>
    /// ExcelDataReader relies on code-page encodings that .NET does not register by default, so
    /// they are registered once, before any reader is created.
    /// </summary>
    static EncryptedExcelDataReaderService()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public ExcelWorkbookInfo InspectWorkbook(string filePath)
    {
        ValidateFilePath(filePath);

        // Each sheet visited by NextResult is listed in workbook order; a blank sheet name is
        // replaced by a one-based label, so the third unnamed sheet becomes "Sheet 3".
        using var reader = OpenReader(filePath);
        var sheets = new List<ExcelWorksheetInfo>();
        var worksheetIndex = 0;
        do
        {
            var name = string.IsNullOrWhiteSpace(reader.Name) ? $"Sheet {worksheetIndex + 1}" : reader.Name;
            sheets.Add(new ExcelWorksheetInfo(name, false, string.Empty));
            worksheetIndex++;
        }
        while (reader.NextResult());

        if (sheets.Count == 0)
        {
            throw new InvalidDataException("The encrypted Excel workbook does not contain any readable worksheets.");
        }

        return new ExcelWorkbookInfo(Path.GetFullPath(filePath), sheets, false);
    }

    public ExcelDataPreview ReadPreview(string filePath, string worksheetName, bool firstRowHasHeaders, int maximumPreviewRows)
    {
        // A request of 0 becomes 1 and one of 9000 becomes 5000. One extra row is stored when a
        // header is expected, so the header does not use up a preview slot.
        maximumPreviewRows = Math.Clamp(maximumPreviewRows, 1, 5000);
        var source = ReadWorksheet(filePath, worksheetName, maximumPreviewRows + (firstRowHasHeaders ? 1 : 0));
        return BuildPreview(source, firstRowHasHeaders, maximumPreviewRows);
    }

    public ExcelDataSnapshot ReadData(string filePath, string worksheetName, bool firstRowHasHeaders, int maximumDataRows)
    {
        // The cap is 1,000,000 rows, so adding one header row cannot overflow. Rows past the cap
        // are still counted by ReadWorksheet, which is how an oversized sheet is detected below
        // instead of being silently cut short.
        maximumDataRows = Math.Clamp(maximumDataRows, 1, 1_000_000);
        var source = ReadWorksheet(filePath, worksheetName, checked(maximumDataRows + (firstRowHasHeaders ? 1 : 0)));
        // A header row is subtracted only when at least one non-empty row exists, so an empty
        // sheet gives 0 rather than -1.
        var dataRowCount = Math.Max(0, source.TotalNonEmptyRows - (firstRowHasHeaders && source.TotalNonEmptyRows > 0 ? 1 : 0));
        if (dataRowCount > maximumDataRows)
        {
            throw new InvalidDataException(
                $"The worksheet contains {dataRowCount:N0} data rows. " +
                $"TalviRen currently loads at most {maximumDataRows:N0} rows into one runtime data session.");
        }

        return BuildSnapshot(source, firstRowHasHeaders);
    }

    private static WorksheetReadResult ReadWorksheet(string filePath, string worksheetName, int maximumStoredRows)
    {
        ValidateFilePath(filePath);
        if (string.IsNullOrWhiteSpace(worksheetName))
        {
            throw new ArgumentException("Choose an Excel worksheet.", nameof(worksheetName));
        }

        using var reader = OpenReader(filePath);
        return ReadWorksheet(reader, worksheetName, maximumStoredRows, rowNumbers: null)
            ?? throw new InvalidDataException($"The worksheet '{worksheetName}' was not found in the encrypted workbook.");
    }

    /// <summary>
    /// Walks the reader's sheets to the named one and reads it; null when no sheet has that name.
    /// When rowNumbers is given, it receives the one-based worksheet row number of each stored row
    /// (the reader returns every row from the first, empty ones included).
    /// </summary>
    internal static WorksheetReadResult? ReadWorksheet(
        IExcelDataReader reader,
        string worksheetName,
        int maximumStoredRows,
        List<int>? rowNumbers)
    {
        do
        {
            // Names are compared case-sensitively. In a do-while, continue jumps to the NextResult
            // condition, so a non-matching sheet is skipped without reading its rows.
            if (!string.Equals(reader.Name, worksheetName, StringComparison.Ordinal))
            {
                continue;
            }

            var rows = new List<Dictionary<int, ExcelCellValue>>();
            var totalNonEmptyRows = 0;
            var maximumColumnIndex = -1;
            var rowNumber = 0;

            while (reader.Read())
            {
                rowNumber++;
                var values = new Dictionary<int, ExcelCellValue>();
                for (var columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
                {
                    var converted = ConvertCellValue(reader.GetValue(columnIndex));
                    if (converted is null)
                    {
                        continue;
                    }

                    values[columnIndex] = converted;
                    maximumColumnIndex = Math.Max(maximumColumnIndex, columnIndex);
                }

                // Rows whose cells are all null, DBNull or empty strings are skipped entirely and
                // are neither stored nor counted, so later rows move up and record positions no
                // longer match sheet row numbers.
                if (values.Count == 0)
                {
                    continue;
                }

                totalNonEmptyRows++;
                // Every non-empty row is counted, but only the first maximumStoredRows rows are
                // kept in memory.
                if (rows.Count < maximumStoredRows)
                {
                    rows.Add(values);
                    rowNumbers?.Add(rowNumber);
                }
            }

            // The range is built from the count of non-empty rows, not from the last row's
            // position. With a highest column index of 2 and 10 non-empty rows it reads "A1:C10",
            // and it is empty when nothing was found.
            var usedRange = maximumColumnIndex < 0 || totalNonEmptyRows == 0
                ? string.Empty
                : $"A1:{GetColumnLetters(maximumColumnIndex)}{totalNonEmptyRows}";

            return new WorksheetReadResult(rows, totalNonEmptyRows, maximumColumnIndex, usedRange);
        }
        while (reader.NextResult());

        return null;
    }

    private static IExcelDataReader OpenReader(string filePath)
    {
        // The password comes from FileDataSourcePasswordStore, keyed by the file path. A null or
        // empty result stops the call before the file is opened.
        var password = FileDataSourcePasswordStore.Get(filePath);
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidDataException(
                "This Excel workbook is encrypted with a password. Enter the password in Connect Excel Data and choose Open / Retry. " +
                "The password is never stored inside the .slabel document.");
        }

        // Sharing read, write and delete lets the workbook be opened while another process still
        // holds it open.
        var fileStream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        try
        {
            // LeaveOpen = false hands the stream to the reader, so disposing the reader closes the
            // file. If creation throws, nothing owns the stream, which is why the catch block
            // disposes it itself.
            return ExcelReaderFactory.CreateOpenXmlReader(
                fileStream,
                new ExcelReaderConfiguration
                {
                    Password = password,
                    LeaveOpen = false,
                });
        }
        catch (Exception ex)
        {
            fileStream.Dispose();
            var exceptionName = ex.GetType().Name;
            var detail = string.IsNullOrWhiteSpace(ex.Message)
                ? "No additional detail was provided by the Excel reader."
                : ex.Message.Trim();

            // The rejected-password case is found by the exception's type name rather than by its
            // type. Every failure is rethrown as InvalidDataException with the original attached
            // as the inner exception.
            if (string.Equals(exceptionName, "InvalidPasswordException", StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The Excel workbook password was rejected. Verify the password and choose Open / Retry.",
                    ex);
            }

            if (ex is NotSupportedException)
            {
                throw new InvalidDataException(
                    "The Excel workbook uses an encryption variant that the current reader cannot open. Reader detail: " + detail,
                    ex);
            }

            throw new InvalidDataException(
                $"The encrypted Excel workbook could not be opened. Reader detail: {exceptionName}: {detail}",
                ex);
        }
    }

    internal static ExcelCellValue? ConvertCellValue(object? rawValue)
    {
        if (rawValue is null || rawValue is DBNull)
        {
            return null;
        }

        // An empty string counts as an empty cell, but a string made only of spaces is kept as
        // Text.
        if (rawValue is string text)
        {
            return text.Length == 0
                ? null
                : new ExcelCellValue(text, DataFieldType.Text);
        }

        if (rawValue is bool boolValue)
        {
            return new ExcelCellValue(boolValue ? "True" : "False", DataFieldType.Boolean);
        }

        if (rawValue is DateTime dateTimeValue)
        {
            return new ExcelCellValue(FormatDateTime(dateTimeValue), DataFieldType.DateTime);
        }

        if (rawValue is TimeSpan timeSpanValue)
        {
            // The invariant "c" format gives a culture-independent constant form such as 01:30:00,
            // typed as Text.
            return new ExcelCellValue(timeSpanValue.ToString("c", System.Globalization.CultureInfo.InvariantCulture), DataFieldType.Text);
        }

        if (rawValue is byte || rawValue is sbyte || rawValue is short || rawValue is ushort || rawValue is int || rawValue is uint || rawValue is long || rawValue is ulong)
        {
            return new ExcelCellValue(
                Convert.ToString(rawValue, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty,
                DataFieldType.Integer);
        }

        if (rawValue is float || rawValue is double || rawValue is decimal)
        {
            // A floating value within 1e-9 of a whole number is typed Integer, so 3.0 becomes
            // Integer and 3.5 Decimal. The display text still comes from the original value in the
            // current culture.
            var number = Convert.ToDouble(rawValue, System.Globalization.CultureInfo.InvariantCulture);
            var integerLike = Math.Abs(number - Math.Round(number)) < 0.000000001;
            return new ExcelCellValue(
                Convert.ToString(rawValue, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty,
                integerLike ? DataFieldType.Integer : DataFieldType.Decimal);
        }

        return new ExcelCellValue(Convert.ToString(rawValue, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty, DataFieldType.Text);
    }

    internal static ExcelDataPreview BuildPreview(WorksheetReadResult source, bool firstRowHasHeaders, int maximumPreviewRows)
    {
        // A negative maximum column index means no non-empty cell was found, so an empty table
        // with no fields is returned.
        if (source.MaximumColumnIndex < 0)
        {
            return new ExcelDataPreview
            {
                Table = new DataTable("ExcelPreview"),
                Fields = Array.Empty<DataFieldDefinition>(),
                TotalDataRowCount = 0,
                PreviewRowCount = 0,
                UsedRangeText = source.UsedRangeText,
            };
        }

        var columnCount = source.MaximumColumnIndex + 1;
        // The header row is only taken when a row exists; with headers enabled on an empty sheet,
        // every column gets a generated name.
        var headerRow = firstRowHasHeaders && source.Rows.Count > 0 ? source.Rows[0] : null;
        var fieldNames = CreateFieldNames(headerRow, columnCount);
        var fieldTypes = Enumerable.Repeat(DataFieldType.Unknown, columnCount).ToArray();

        var table = new DataTable("ExcelPreview");
        foreach (var fieldName in fieldNames)
        {
            table.Columns.Add(fieldName, typeof(string));
        }

        var startRowIndex = firstRowHasHeaders && source.Rows.Count > 0 ? 1 : 0;
        var previewRows = 0;
        for (var rowIndex = startRowIndex; rowIndex < source.Rows.Count && previewRows < maximumPreviewRows; rowIndex++)
        {
            var sourceRow = source.Rows[rowIndex];
            var target = table.NewRow();
            for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
            {
                // Cells that are missing from the row's dictionary become empty strings and leave
                // the column's inferred type unchanged.
                if (!sourceRow.TryGetValue(columnIndex, out var cell) || cell is null)
                {
                    target[columnIndex] = string.Empty;
                    continue;
                }

                target[columnIndex] = cell.DisplayValue;
                fieldTypes[columnIndex] = MergeFieldType(fieldTypes[columnIndex], cell.FieldType);
            }

            table.Rows.Add(target);
            previewRows++;
        }

        var fields = new List<DataFieldDefinition>();
        for (var index = 0; index < columnCount; index++)
        {
            fields.Add(new DataFieldDefinition
            {
                Name = fieldNames[index],
                DisplayName = fieldNames[index],
                FieldType = fieldTypes[index],
                Ordinal = index,
                IsNullable = true,
                IsReadOnly = false,
            });
        }

        // The total is taken from the full non-empty row count, so it can exceed PreviewRowCount
        // when the sheet is larger than the preview.
        var dataRowCount = Math.Max(0, source.TotalNonEmptyRows - (firstRowHasHeaders && source.TotalNonEmptyRows > 0 ? 1 : 0));
        return new ExcelDataPreview
        {
            Table = table,
            Fields = fields,
            TotalDataRowCount = dataRowCount,
            PreviewRowCount = previewRows,
            UsedRangeText = source.UsedRangeText,
        };
    }

    internal static ExcelDataSnapshot BuildSnapshot(WorksheetReadResult source, bool firstRowHasHeaders)
    {
        if (source.MaximumColumnIndex < 0)
        {
            return new ExcelDataSnapshot
            {
                Fields = Array.Empty<DataFieldDefinition>(),
                Records = Array.Empty<VariableDataRecordContext>(),
                TotalDataRowCount = 0,
                UsedRangeText = source.UsedRangeText,
            };
        }

        var columnCount = source.MaximumColumnIndex + 1;
        var headerRow = firstRowHasHeaders && source.Rows.Count > 0 ? source.Rows[0] : null;
        var fieldNames = CreateFieldNames(headerRow, columnCount);
        var fieldTypes = Enumerable.Repeat(DataFieldType.Unknown, columnCount).ToArray();
        var startRowIndex = firstRowHasHeaders && source.Rows.Count > 0 ? 1 : 0;
        var records = new List<VariableDataRecordContext>();

        // Unlike the preview, every stored row is used here. ReadData has already rejected sheets
        // over the limit, so all data rows are present.
        for (var rowIndex = startRowIndex; rowIndex < source.Rows.Count; rowIndex++)
        {
            var sourceRow = source.Rows[rowIndex];
            // Lookups are case-insensitive. CreateFieldNames makes the names unique under the same
            // comparison, so no column overwrites another.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var fieldTypeMap = new Dictionary<string, DataFieldType>(StringComparer.OrdinalIgnoreCase);
            for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
            {
                var displayValue = string.Empty;
                // Each record keeps its own per-cell type: a missing cell is an empty string typed
                // Unknown, while the merged column type is collected separately in fieldTypes.
                var fieldType = DataFieldType.Unknown;
                if (sourceRow.TryGetValue(columnIndex, out var cell) && cell is not null)
                {
                    displayValue = cell.DisplayValue;
                    fieldType = cell.FieldType;
                    fieldTypes[columnIndex] = MergeFieldType(fieldTypes[columnIndex], cell.FieldType);
                }

                values[fieldNames[columnIndex]] = displayValue;
                fieldTypeMap[fieldNames[columnIndex]] = fieldType;
            }

            // Records are numbered from zero in the order they were stored, which counts only
            // non-empty rows.
            records.Add(new VariableDataRecordContext(records.Count, values, null, fieldTypeMap));
        }

        var fields = new List<DataFieldDefinition>();
        for (var index = 0; index < columnCount; index++)
        {
            fields.Add(new DataFieldDefinition
            {
                Name = fieldNames[index],
                DisplayName = fieldNames[index],
                FieldType = fieldTypes[index],
                Ordinal = index,
                IsNullable = true,
                IsReadOnly = false,
            });
        }

        return new ExcelDataSnapshot
        {
            Fields = fields,
            Records = records,
            TotalDataRowCount = records.Count,
            UsedRangeText = source.UsedRangeText,
        };
    }

    private static string[] CreateFieldNames(IReadOnlyDictionary<int, ExcelCellValue>? headerRow, int columnCount)
    {
        var names = new string[columnCount];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < columnCount; index++)
        {
            var baseName = string.Empty;
            if (headerRow is not null &&
                headerRow.TryGetValue(index, out var cell) &&
                cell is not null)
            {
                // Header text is trimmed. A blank or missing header falls back to the column
                // letter, so index 2 becomes "Column C".
                baseName = cell.DisplayValue.Trim();
            }

            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "Column " + GetColumnLetters(index);
            }

            var safeName = baseName;
            var suffix = 2;
            // Duplicates are compared case-insensitively and get the next free numeric suffix.
            // Headers "Name", "name", "NAME" become "Name", "name_2", "NAME_3".
            while (!seen.Add(safeName))
            {
                safeName = $"{baseName}_{suffix}";
                suffix++;
            }

            names[index] = safeName;
        }

        return names;
    }

    internal static DataFieldType MergeFieldType(DataFieldType current, DataFieldType incoming)
    {
        // Unknown never changes the result, and a mix of Integer and Decimal widens to Decimal.
        // Any other disagreement, such as Integer then Boolean or DateTime then Text, falls back
        // to Text, and Text stays Text after that.
        if (incoming == DataFieldType.Unknown)
        {
            return current;
        }

        if (current == DataFieldType.Unknown)
        {
            return incoming;
        }

        if (current == incoming)
        {
            return current;
        }

        if ((current == DataFieldType.Integer && incoming == DataFieldType.Decimal) ||
            (current == DataFieldType.Decimal && incoming == DataFieldType.Integer))
        {
            return DataFieldType.Decimal;
        }

        return DataFieldType.Text;
    }

    private static string FormatDateTime(DateTime value)
    {
        // A value at exactly midnight is shown as a date only, such as 2020-01-31; anything else
        // also shows the time in 24-hour form.
        return value.TimeOfDay == TimeSpan.Zero
            ? value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture)
            : value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);
    }

    internal static string GetColumnLetters(int zeroBasedIndex)
    {
        // Converts to bijective base 26 by working one-based and subtracting one before each
        // digit. Index 25 gives 26, then 25, which is "Z"; index 26 gives 27, then 26, which is
        // "A" with 1 left, then 0, which is "A", giving "AA".
        var value = zeroBasedIndex + 1;
        var builder = new StringBuilder();
        while (value > 0)
        {
            value--;
            builder.Insert(0, (char)('A' + (value % 26)));
            value /= 26;
        }

        return builder.ToString();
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

        // The extension check is case-insensitive and comes after the existence check, so a
        // missing .xls file reports not-found rather than unsupported.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xlsm"))
        {
            throw new NotSupportedException("Password-protected Excel support currently covers .xlsx and .xlsm workbooks.");
        }
    }

    internal sealed record ExcelCellValue(string DisplayValue, DataFieldType FieldType);

    /// <summary>
    /// Rows holds at most the requested number of stored rows, while TotalNonEmptyRows counts every
    /// non-empty row in the sheet. MaximumColumnIndex is -1 when the sheet has no non-empty cell.
    /// </summary>
    internal sealed record WorksheetReadResult(
        IReadOnlyList<Dictionary<int, ExcelCellValue>> Rows,
        int TotalNonEmptyRows,
        int MaximumColumnIndex,
        string UsedRangeText);
}
