/*
 * Reads CSV and other delimited text files into previews, snapshots and editable tables, and
 * writes cell edits back. Every call reads the whole file afresh: the encoding comes from the
 * settings or the byte-order mark, the delimiter from the settings or from the first records, and
 * fields are split by RFC 4180 quoting with the configured quote character. Column types are
 * inferred per value with the document's regional formatting and merged per column as the Excel
 * reader merges them. Saving rewrites only the edited records and copies everything between them
 * (line endings, blank lines, untouched records) unchanged, in the file's own encoding and
 * byte-order mark, through a temporary file.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Every method takes the path, settings, header flag and regional formatting anew. Nothing is
/// cached between calls, so calls with different settings read the same file differently.
/// </summary>
public interface IDelimitedTextDataSourceService
{
    DelimitedTextDataPreview ReadPreview(
        string filePath,
        DelimitedTextSettings settings,
        bool firstRowHasHeaders,
        RegionalFormatSettings regionalFormatting,
        int maxRows);

    DelimitedTextDataSnapshot ReadData(
        string filePath,
        DelimitedTextSettings settings,
        bool firstRowHasHeaders,
        RegionalFormatSettings regionalFormatting,
        int maximumRecords);

    DelimitedTextEditableData ReadEditableData(
        string filePath,
        DelimitedTextSettings settings,
        bool firstRowHasHeaders,
        RegionalFormatSettings regionalFormatting,
        int maximumRecords);

    DelimitedTextDataSaveResult SaveEdits(
        string filePath,
        DelimitedTextSettings settings,
        bool firstRowHasHeaders,
        IReadOnlyList<DelimitedTextCellEdit> edits,
        DateTimeOffset expectedSourceLastWriteUtc,
        RegionalFormatSettings regionalFormatting);
}

/// <summary>
/// Holds no instance state, so one instance can serve any number of files.
/// </summary>
public sealed class DelimitedTextDataSourceService : IDelimitedTextDataSourceService
{
    /// <summary>
    /// Delimiter detection parses at most this many records per candidate, so a large file is not
    /// split four times in full.
    /// </summary>
    private const int DetectionSampleRecords = 50;

    /// <summary>
    /// This order is the tie-break order in DetectDelimiter: when scores are equal, the earlier
    /// candidate stays chosen, for example comma over semicolon.
    /// </summary>
    private static readonly DelimitedTextDelimiterKind[] AutoDelimiterCandidates =
    [
        DelimitedTextDelimiterKind.Comma,
        DelimitedTextDelimiterKind.Semicolon,
        DelimitedTextDelimiterKind.Tab,
        DelimitedTextDelimiterKind.Pipe
    ];

    public DelimitedTextDataPreview ReadPreview(
        string filePath,
        DelimitedTextSettings settings,
        bool firstRowHasHeaders,
        RegionalFormatSettings regionalFormatting,
        int maxRows)
    {
        // The cap bounds only the rows put in the table; the whole file is still parsed, and
        // TotalDataRowCount reports all data records. For example, 0 becomes 1 and 10000 becomes
        // 5000.
        maxRows = Math.Clamp(maxRows, 1, 5000);
        var source = ReadSource(filePath, settings);
        var layout = BuildLayout(source, firstRowHasHeaders, regionalFormatting);

        var table = CreateTable(layout.Fields);
        var previewRows = 0;
        foreach (var record in layout.DataRecords)
        {
            if (previewRows >= maxRows)
            {
                break;
            }

            AddTableRow(table, record, layout.Fields.Count);
            previewRows++;
        }

        return new DelimitedTextDataPreview
        {
            Table = table,
            Fields = layout.Fields,
            TotalDataRowCount = layout.DataRecords.Count,
            PreviewRowCount = previewRows,
            EffectiveSettings = source.EffectiveSettings,
            EncodingDisplayName = source.EncodingDisplayName,
            DelimiterDisplayName = source.DelimiterDisplayName
        };
    }

    public DelimitedTextDataSnapshot ReadData(
        string filePath,
        DelimitedTextSettings settings,
        bool firstRowHasHeaders,
        RegionalFormatSettings regionalFormatting,
        int maximumRecords)
    {
        var source = ReadSource(filePath, settings);
        var layout = BuildLayout(source, firstRowHasHeaders, regionalFormatting);
        // Unlike the preview, a file over the cap is refused with an exception instead of being
        // cut short. A count equal to the cap is accepted.
        EnsureWithinCap(layout.DataRecords.Count, maximumRecords);

        var fieldTypes = layout.Fields.ToDictionary(
            field => field.Name,
            field => field.FieldType,
            StringComparer.OrdinalIgnoreCase);
        var records = new List<VariableDataRecordContext>(layout.DataRecords.Count);
        foreach (var record in layout.DataRecords)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var columnIndex = 0; columnIndex < layout.Fields.Count; columnIndex++)
            {
                // Fields missing at the end of a short record become empty strings, so every
                // record carries a value for every field.
                values[layout.Fields[columnIndex].Name] = GetValue(record, columnIndex);
            }

            // Records are numbered from zero in file order.
            records.Add(new VariableDataRecordContext(records.Count, values, null, fieldTypes));
        }

        return new DelimitedTextDataSnapshot
        {
            Fields = layout.Fields,
            Records = records,
            TotalDataRowCount = records.Count,
            EffectiveSettings = source.EffectiveSettings,
            EncodingDisplayName = source.EncodingDisplayName,
            DelimiterDisplayName = source.DelimiterDisplayName
        };
    }

    public DelimitedTextEditableData ReadEditableData(
        string filePath,
        DelimitedTextSettings settings,
        bool firstRowHasHeaders,
        RegionalFormatSettings regionalFormatting,
        int maximumRecords)
    {
        // The time is taken before the bytes are read, so a write that lands during the read
        // makes the later save refuse rather than overwrite it.
        var lastWriteUtc = GetLastWriteUtc(filePath);
        var source = ReadSource(filePath, settings);
        var layout = BuildLayout(source, firstRowHasHeaders, regionalFormatting);
        EnsureWithinCap(layout.DataRecords.Count, maximumRecords);

        var table = CreateTable(layout.Fields);
        var sourceRecordNumbers = new List<int>(layout.DataRecords.Count);
        foreach (var record in layout.DataRecords)
        {
            // Table row i matches source record number i + 1, which is the numbering SaveEdits
            // checks in each edit.
            AddTableRow(table, record, layout.Fields.Count);
            // Data records are numbered from 1, not counting the header record.
            sourceRecordNumbers.Add(sourceRecordNumbers.Count + 1);
        }

        // Accepting the rows marks them unchanged, so the grid's later edits are the only modified
        // rows.
        table.AcceptChanges();

        return new DelimitedTextEditableData
        {
            Table = table,
            Fields = layout.Fields,
            SourceRecordNumbers = sourceRecordNumbers,
            TotalDataRowCount = layout.DataRecords.Count,
            SourceLastWriteUtc = lastWriteUtc,
            EffectiveSettings = source.EffectiveSettings,
            EncodingDisplayName = source.EncodingDisplayName,
            DelimiterDisplayName = source.DelimiterDisplayName
        };
    }

    public DelimitedTextDataSaveResult SaveEdits(
        string filePath,
        DelimitedTextSettings settings,
        bool firstRowHasHeaders,
        IReadOnlyList<DelimitedTextCellEdit> edits,
        DateTimeOffset expectedSourceLastWriteUtc,
        RegionalFormatSettings regionalFormatting)
    {
        ArgumentNullException.ThrowIfNull(edits);

        // The timestamp must match exactly. Any other value, later or earlier, stops the save
        // before the file is read.
        var lastWriteUtc = GetLastWriteUtc(filePath);
        if (lastWriteUtc != expectedSourceLastWriteUtc)
        {
            throw new InvalidOperationException(
                "The CSV/text file was changed by another program after it was loaded. " +
                "Reload the data and make the changes again.");
        }

        // An empty edit list writes nothing and returns the file's current write time.
        if (edits.Count == 0)
        {
            return new DelimitedTextDataSaveResult(0, lastWriteUtc);
        }

        // The file is parsed again with the same settings, and the edits' record numbers and
        // columns are checked against this fresh parse.
        var source = ReadSource(filePath, settings);
        var layout = BuildLayout(source, firstRowHasHeaders, regionalFormatting);

        // The last edit of a cell wins when one cell is edited twice.
        var editsByRecord = new Dictionary<int, Dictionary<int, string>>();
        foreach (var edit in edits)
        {
            // Record numbers are one-based data record numbers that exclude the header record, as
            // ReadEditableData hands them out.
            if (edit.SourceRecordNumber < 1 || edit.SourceRecordNumber > layout.DataRecords.Count)
            {
                throw new InvalidOperationException(
                    $"Record {edit.SourceRecordNumber} no longer exists in the CSV/text file. Reload the data.");
            }

            // The column count comes from the widest record in the file, header included, so a
            // column that only some records reach is still valid.
            if (edit.ColumnIndex < 0 || edit.ColumnIndex >= layout.Fields.Count)
            {
                throw new InvalidOperationException(
                    $"Column {edit.ColumnIndex + 1} does not exist in the CSV/text file. Reload the data.");
            }

            if (!editsByRecord.TryGetValue(edit.SourceRecordNumber, out var cells))
            {
                cells = new Dictionary<int, string>();
                editsByRecord[edit.SourceRecordNumber] = cells;
            }

            // A null value is written as an empty field.
            cells[edit.ColumnIndex] = edit.Value ?? string.Empty;
        }

        var text = source.Text;
        var builder = new StringBuilder(text.Length + 64);
        var copiedUpTo = 0;
        // Records are visited in ascending order, so copiedUpTo only moves forward. Example: with
        // no header and text "1,2\r\n3,4\r\n", editing record 2 column 0 to "x" copies "1,2\r\n"
        // (offsets 0 to 5) and writes "x,4". It then sets copiedUpTo to 8, and the final append
        // adds the last "\r\n".
        foreach (var (recordNumber, cells) in editsByRecord.OrderBy(pair => pair.Key))
        {
            var record = layout.DataRecords[recordNumber - 1];
            builder.Append(text, copiedUpTo, record.Start - copiedUpTo);
            AppendEditedRecord(builder, text, record, cells, source);
            copiedUpTo = record.End;
        }

        // Copies everything after the last edited record, including a trailing line break if there
        // is one.
        builder.Append(text, copiedUpTo, text.Length - copiedUpTo);

        // The byte-order mark is written back only when the file had one, so a file with or
        // without a mark keeps that form.
        var preamble = source.HasPreamble ? source.Encoding.GetPreamble() : Array.Empty<byte>();
        var body = source.Encoding.GetBytes(builder.ToString());
        var bytes = new byte[preamble.Length + body.Length];
        preamble.CopyTo(bytes, 0);
        body.CopyTo(bytes, preamble.Length);

        var fullPath = Path.GetFullPath(filePath);
        // The temporary file sits beside the target, and the target is then replaced by a move
        // rather than written into directly.
        var temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, bytes);
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // If writing or moving failed, the leftover temporary file is removed. After a
            // successful move it no longer exists, so nothing is deleted.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        // Counts distinct cells, so a cell edited twice counts once. The returned write time is
        // the one the next save must match.
        var updatedCellCount = editsByRecord.Values.Sum(cells => cells.Count);
        return new DelimitedTextDataSaveResult(updatedCellCount, GetLastWriteUtc(fullPath));
    }

    /// <summary>
    /// Rewrites one record: unedited fields keep their exact original text, edited fields are
    /// quoted when they were quoted before or when the new value needs it, and columns past the
    /// record's end are added as empty fields up to the edited one.
    /// </summary>
    private static void AppendEditedRecord(
        StringBuilder builder,
        string text,
        ParsedRecord record,
        IReadOnlyDictionary<int, string> cells,
        SourceText source)
    {
        // cells always has at least one key here, because an entry is created only together with
        // its first cell. Example: a record with 2 fields and an edit in column 4 gives 5 fields,
        // with columns 2 and 3 written as empty fields between delimiters.
        var fieldCount = Math.Max(record.Fields.Count, cells.Keys.Max() + 1);
        for (var columnIndex = 0; columnIndex < fieldCount; columnIndex++)
        {
            if (columnIndex > 0)
            {
                builder.Append(source.Delimiter);
            }

            // original is null for columns past the record's end.
            var original = columnIndex < record.Fields.Count ? record.Fields[columnIndex] : null;
            if (!cells.TryGetValue(columnIndex, out var value))
            {
                if (original is not null)
                {
                    // The raw span is copied, so an unedited field keeps its quotes, doubled
                    // quotes and any text after its closing quote.
                    builder.Append(text, original.Start, original.Length);
                }

                continue;
            }

            var quote = source.EffectiveSettings.QuoteCharacter;
            // A field that was quoted before stays quoted even when the new value would not need
            // it. A custom delimiter of several characters is searched for as a whole string.
            var needsQuotes = (original?.Quoted ?? false)
                || value.Contains(quote)
                || value.Contains('\r')
                || value.Contains('\n')
                || (source.Delimiter is not null && value.Contains(source.Delimiter, StringComparison.Ordinal));
            if (!needsQuotes)
            {
                builder.Append(value);
                continue;
            }

            builder.Append(quote);
            // Quote characters inside the value are doubled: with the quote character ", the value
            // 5" is written as "5""".
            builder.Append(value.Replace(quote.ToString(), new string(quote, 2), StringComparison.Ordinal));
            builder.Append(quote);
        }
    }

    private static void EnsureWithinCap(int dataRecordCount, int maximumRecords)
    {
        if (dataRecordCount > maximumRecords)
        {
            throw new InvalidDataException(
                $"The CSV/text file contains {dataRecordCount:N0} data records. " +
                $"TalviRen currently loads at most {maximumRecords:N0} records into one runtime data session.");
        }
    }

    private static DateTimeOffset GetLastWriteUtc(string filePath)
    {
        // Validating first makes a missing file throw FileNotFoundException instead of yielding a
        // time.
        ValidateFilePath(filePath);
        return new DateTimeOffset(File.GetLastWriteTimeUtc(filePath), TimeSpan.Zero);
    }

    private static void ValidateFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Choose a CSV or text file.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("The CSV/text file could not be found.", filePath);
        }
    }

    private static SourceText ReadSource(string filePath, DelimitedTextSettings? settings)
    {
        ValidateFilePath(filePath);
        settings ??= new DelimitedTextSettings();

        byte[] bytes;
        // Sharing read, write and delete lets the file be read while another program still has it
        // open. The whole file is loaded into memory before decoding.
        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            bytes = memory.ToArray();
        }

        var encodingKind = settings.Encoding == DelimitedTextEncodingKind.Auto
            ? DetectEncoding(bytes)
            : settings.Encoding;
        // Any kind other than the two UTF-16 ones, Utf8 included, is decoded as UTF-8. That
        // encoding is built to emit a mark, so its preamble is the UTF-8 byte-order mark, used
        // both to detect the mark and to write it back.
        Encoding encoding = encodingKind switch
        {
            DelimitedTextEncodingKind.Utf16LittleEndian => new UnicodeEncoding(bigEndian: false, byteOrderMark: true),
            DelimitedTextEncodingKind.Utf16BigEndian => new UnicodeEncoding(bigEndian: true, byteOrderMark: true),
            _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)
        };

        var preamble = encoding.GetPreamble();
        // A mark is stripped only when the bytes start with the exact preamble of the chosen
        // encoding. A UTF-16 file chosen explicitly but lacking a mark is decoded from byte 0 and
        // saved without one.
        var hasPreamble = bytes.AsSpan().StartsWith(preamble);
        var offset = hasPreamble ? preamble.Length : 0;
        var text = encoding.GetString(bytes, offset, bytes.Length - offset);

        // The caller's settings are cloned so detection never changes them. The clone returns the
        // detected encoding and delimiter to the caller as EffectiveSettings.
        var effective = settings.Clone();
        effective.Encoding = encodingKind;
        if (effective.Delimiter == DelimitedTextDelimiterKind.Auto)
        {
            // Detection runs on the decoded text, after any byte-order mark has been removed.
            effective.Delimiter = DetectDelimiter(text, effective.QuoteCharacter);
        }

        // Detection never yields Custom, so only an explicit Custom choice can fail this check.
        if (effective.Delimiter == DelimitedTextDelimiterKind.Custom && string.IsNullOrEmpty(effective.CustomDelimiter))
        {
            throw new InvalidDataException("Enter the custom delimiter character.");
        }

        var delimiter = GetDelimiter(effective);
        // All records are parsed here, so an unclosed quote anywhere in the file makes every read
        // fail.
        var records = Parse(text, delimiter, effective.QuoteCharacter, int.MaxValue);

        // For UTF-8, the display name tells whether a byte-order mark was found.
        var encodingName = encodingKind switch
        {
            DelimitedTextEncodingKind.Utf16LittleEndian => "UTF-16 LE",
            DelimitedTextEncodingKind.Utf16BigEndian => "UTF-16 BE",
            _ => hasPreamble ? "UTF-8 with BOM" : "UTF-8"
        };
        // Auto has already been replaced by this point, so the fallback case only meets Custom.
        var delimiterName = effective.Delimiter switch
        {
            DelimitedTextDelimiterKind.Comma => "Comma",
            DelimitedTextDelimiterKind.Semicolon => "Semicolon",
            DelimitedTextDelimiterKind.Tab => "Tab",
            DelimitedTextDelimiterKind.Pipe => "Pipe",
            DelimitedTextDelimiterKind.SingleColumn => "Single column",
            _ => $"Custom ({effective.CustomDelimiter})"
        };

        return new SourceText(text, encoding, hasPreamble, delimiter, records, effective, encodingName, delimiterName);
    }

    /// <summary>
    /// Reads the byte-order mark; a file without one is taken as UTF-8.
    /// </summary>
    private static DelimitedTextEncodingKind DetectEncoding(byte[] bytes)
    {
        // Only the two UTF-16 marks are checked here; a UTF-8 mark is handled in ReadSource when
        // the preamble is stripped.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            return DelimitedTextEncodingKind.Utf16LittleEndian;
        }

        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
        {
            return DelimitedTextEncodingKind.Utf16BigEndian;
        }

        return DelimitedTextEncodingKind.Utf8;
    }

    /// <summary>
    /// Splits the first records with each candidate and keeps the one that gives the most records
    /// sharing the same field count above one, then the larger field count; earlier candidates win
    /// ties. When no candidate splits any record, the file is a single column.
    /// </summary>
    private static DelimitedTextDelimiterKind DetectDelimiter(string text, char quote)
    {
        // Starts at single column with zero consistent records, so a candidate needs at least one
        // record of two or more fields to win.
        var best = DelimitedTextDelimiterKind.SingleColumn;
        var bestConsistent = 0;
        var bestFieldCount = 1;
        foreach (var candidate in AutoDelimiterCandidates)
        {
            List<ParsedRecord> sample;
            try
            {
                // A candidate whose sample contains an unclosed quote is skipped instead of
                // failing detection.
                sample = Parse(text, GetDelimiter(new DelimitedTextSettings { Delimiter = candidate }), quote, DetectionSampleRecords);
            }
            catch (InvalidDataException)
            {
                continue;
            }

            // The mode is the most common field count; among equally common counts the larger one
            // is taken. Example: for "a;b\n1;2\n3;4", comma gives three 1-field records and is
            // skipped, while semicolon gives three 2-field records and wins.
            var mode = sample
                .GroupBy(record => record.Fields.Count)
                .OrderByDescending(group => group.Count())
                .ThenByDescending(group => group.Key)
                .FirstOrDefault();
            if (mode is null || mode.Key < 2)
            {
                continue;
            }

            var consistent = mode.Count();
            if (consistent > bestConsistent || (consistent == bestConsistent && mode.Key > bestFieldCount))
            {
                best = candidate;
                bestConsistent = consistent;
                bestFieldCount = mode.Key;
            }
        }

        return best;
    }

    private static string? GetDelimiter(DelimitedTextSettings settings)
    {
        // Single column and any other kind give null, which Parse treats as never matching, so
        // each line becomes one field.
        return settings.Delimiter switch
        {
            DelimitedTextDelimiterKind.Comma => ",",
            DelimitedTextDelimiterKind.Semicolon => ";",
            DelimitedTextDelimiterKind.Tab => "\t",
            DelimitedTextDelimiterKind.Pipe => "|",
            DelimitedTextDelimiterKind.Custom => settings.CustomDelimiter,
            _ => null
        };
    }

    /// <summary>
    /// RFC 4180 splitting. A field that starts with the quote character runs to the matching
    /// closing quote, with doubled quotes read as one and line breaks kept; text between the
    /// closing quote and the next delimiter is kept as written. Empty lines are skipped. Each
    /// field remembers its raw position, so a save can copy unedited fields exactly.
    /// </summary>
    private static List<ParsedRecord> Parse(string text, string? delimiter, char quote, int maximumRecords)
    {
        var records = new List<ParsedRecord>();
        var position = 0;
        var length = text.Length;

        // The comparison is ordinal at the given index, so a custom delimiter longer than one
        // character is matched whole.
        bool AtDelimiter(int index) =>
            delimiter is not null && string.CompareOrdinal(text, index, delimiter, 0, delimiter.Length) == 0;

        while (position < length && records.Count < maximumRecords)
        {
            // A line break where a record would start marks an empty line, which yields no record;
            // a line of spaces does yield one.
            if (text[position] is '\r' or '\n')
            {
                position = SkipLineBreak(text, position);
                continue;
            }

            var recordStart = position;
            var fields = new List<ParsedField>();
            while (true)
            {
                var fieldStart = position;
                var quoted = false;
                string value;
                // The quote character starts quoting only at the very beginning of a field;
                // anywhere else it is ordinary text.
                if (position < length && text[position] == quote)
                {
                    quoted = true;
                    position++;
                    var builder = new StringBuilder();
                    while (true)
                    {
                        if (position >= length)
                        {
                            // The record number in the message is one-based and counts the records
                            // parsed so far, blank lines excluded.
                            throw new InvalidDataException(
                                $"A quoted field in record {records.Count + 1} is not closed.");
                        }

                        var character = text[position];
                        if (character == quote)
                        {
                            if (position + 1 < length && text[position + 1] == quote)
                            {
                                builder.Append(quote);
                                position += 2;
                                continue;
                            }

                            position++;
                            break;
                        }

                        builder.Append(character);
                        position++;
                    }

                    // Text after the closing quote is appended to the value, so "ab"cd gives abcd.
                    var restStart = position;
                    while (position < length && !AtDelimiter(position) && text[position] is not ('\r' or '\n'))
                    {
                        position++;
                    }

                    builder.Append(text, restStart, position - restStart);
                    value = builder.ToString();
                }
                else
                {
                    while (position < length && !AtDelimiter(position) && text[position] is not ('\r' or '\n'))
                    {
                        position++;
                    }

                    value = text.Substring(fieldStart, position - fieldStart);
                }

                // Start and length cover the raw text including its quotes, which a save copies
                // for unedited fields.
                fields.Add(new ParsedField(value, quoted, fieldStart, position - fieldStart));
                // A delimiter followed by a line break or the end of text adds one more empty
                // field, so the line a, gives two fields.
                if (position < length && AtDelimiter(position))
                {
                    position += delimiter!.Length;
                    continue;
                }

                break;
            }

            // The record ends before its line break, though a quoted field may have carried it
            // across several lines.
            records.Add(new ParsedRecord(fields, recordStart, position));
            position = SkipLineBreak(text, position);
        }

        return records;
    }

    private static int SkipLineBreak(string text, int position)
    {
        // Treats CR LF, a lone LF and a lone CR each as a single break.
        if (position < text.Length && text[position] == '\r')
        {
            position++;
        }

        if (position < text.Length && text[position] == '\n')
        {
            position++;
        }

        return position;
    }

    private static Layout BuildLayout(SourceText source, bool firstRowHasHeaders, RegionalFormatSettings? regionalFormatting)
    {
        var records = source.Records;
        // The first record is the header only when the flag is set and the file has any record. An
        // empty file gives no columns and no data records.
        var header = firstRowHasHeaders && records.Count > 0 ? records[0] : null;
        var dataRecords = header is null ? records : records.Skip(1).ToList();
        // The column count is the widest record, header included; shorter records are padded with
        // empty values when read.
        var columnCount = records.Count == 0 ? 0 : records.Max(record => record.Fields.Count);

        // Without regional settings, the current culture is used.
        var culture = regionalFormatting?.CreateCulture() ?? CultureInfo.CurrentCulture;
        // The culture's own short date and date-time patterns are tried along with the fixed
        // ISO-style forms.
        var dateFormats = new[]
        {
            culture.DateTimeFormat.ShortDatePattern,
            culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern,
            "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss"
        };

        var names = CreateFieldNames(header, columnCount);
        var fields = new List<DataFieldDefinition>(columnCount);
        for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
        {
            var fieldType = DataFieldType.Unknown;
            foreach (var record in dataRecords)
            {
                // Each value's inferred type is merged into the column's type, and the loop stops
                // as soon as the merged type is Text.
                fieldType = EncryptedExcelDataReaderService.MergeFieldType(fieldType, InferFieldType(GetValue(record, columnIndex), culture, dateFormats));
                if (fieldType == DataFieldType.Text)
                {
                    break;
                }
            }

            fields.Add(new DataFieldDefinition
            {
                Name = names[columnIndex],
                DisplayName = names[columnIndex],
                FieldType = fieldType,
                Ordinal = columnIndex,
                IsNullable = true,
                IsReadOnly = false
            });
        }

        return new Layout(fields, dataRecords);
    }

    /// <summary>
    /// Header text is trimmed; a blank or missing header becomes "Column n" (one-based), and names
    /// repeated without regard to case get "_2", "_3" and so on, as Access field names do.
    /// </summary>
    private static string[] CreateFieldNames(ParsedRecord? header, int columnCount)
    {
        var names = new string[columnCount];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < columnCount; index++)
        {
            var baseName = header is null ? string.Empty : GetValue(header, index).Trim();
            if (string.IsNullOrWhiteSpace(baseName))
            {
                // Example: an untitled third column becomes Column 3.
                baseName = "Column " + (index + 1).ToString(CultureInfo.InvariantCulture);
            }

            names[index] = AccessDataSourceService.CreateUniqueFieldName(baseName, index, seen);
        }

        return names;
    }

    /// <summary>
    /// Empty cells say nothing about the type. Whole numbers with a leading zero, such as 00123,
    /// stay Text so codes keep their zeros.
    /// </summary>
    private static DataFieldType InferFieldType(string value, CultureInfo culture, string[] dateFormats)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return DataFieldType.Unknown;
        }

        // bool.TryParse accepts true and false in any letter case.
        if (bool.TryParse(trimmed, out _))
        {
            return DataFieldType.Boolean;
        }

        // The sign is removed only for the leading-zero test. Examples: 00123 and -012 stay Text,
        // while 0 and -0 are Integer.
        var unsigned = trimmed.TrimStart('-', '+');
        if (long.TryParse(trimmed, NumberStyles.AllowLeadingSign, culture, out _))
        {
            return unsigned.Length > 1 && unsigned[0] == '0' ? DataFieldType.Text : DataFieldType.Integer;
        }

        // A whole number too large for long, such as one of twenty digits, falls through to here
        // and is typed Decimal. So is 007.5, because the leading-zero rule applies only to whole
        // numbers.
        if (decimal.TryParse(
                trimmed,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
                culture,
                out _))
        {
            return DataFieldType.Decimal;
        }

        // Dates must match one of the given formats exactly, apart from extra white space.
        if (DateTime.TryParseExact(trimmed, dateFormats, culture, DateTimeStyles.AllowWhiteSpaces, out _))
        {
            return DataFieldType.DateTime;
        }

        return DataFieldType.Text;
    }

    private static DataTable CreateTable(IReadOnlyList<DataFieldDefinition> fields)
    {
        var table = new DataTable("DelimitedText");
        foreach (var field in fields)
        {
            // Columns are keyed by the unique field name and hold strings; the field definitions
            // carry the inferred types.
            table.Columns.Add(field.Name, typeof(string));
        }

        return table;
    }

    private static void AddTableRow(DataTable table, ParsedRecord record, int columnCount)
    {
        var row = table.NewRow();
        for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
        {
            // Short records are padded with empty strings.
            row[columnIndex] = GetValue(record, columnIndex);
        }

        table.Rows.Add(row);
    }

    private static string GetValue(ParsedRecord record, int columnIndex)
    {
        return columnIndex < record.Fields.Count ? record.Fields[columnIndex].Value : string.Empty;
    }

    /// <summary>
    /// Value is the unquoted text, while Start and Length span the raw field as written in the
    /// file.
    /// </summary>
    private sealed record ParsedField(string Value, bool Quoted, int Start, int Length);

    /// <summary>
    /// Start and End bound the record's text without its line break.
    /// </summary>
    private sealed record ParsedRecord(IReadOnlyList<ParsedField> Fields, int Start, int End);

    /// <summary>
    /// Delimiter is null for a single column, and Records holds every parsed record, header
    /// included.
    /// </summary>
    private sealed record SourceText(
        string Text,
        Encoding Encoding,
        bool HasPreamble,
        string? Delimiter,
        List<ParsedRecord> Records,
        DelimitedTextSettings EffectiveSettings,
        string EncodingDisplayName,
        string DelimiterDisplayName);

    /// <summary>
    /// DataRecords excludes the header record when there is one.
    /// </summary>
    private sealed record Layout(IReadOnlyList<DataFieldDefinition> Fields, IReadOnlyList<ParsedRecord> DataRecords);
}
