/*
 * Tests DelimitedTextDataSourceService on files written to a per-instance temporary folder. It
 * covers automatic detection of encoding, delimiter and field types, reading with a record cap,
 * previews, and saving cell edits. SaveEdits takes the SourceRecordNumbers and SourceLastWriteUtc
 * from ReadEditableData, so edits target rows by source record number and a save is checked
 * against the file's state at load time.
 */
using System.Text;
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using Xunit;

namespace TalviRen.Tests.Data;

public sealed class DelimitedTextDataSourceServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talviren-csv-").FullName;
    private readonly DelimitedTextDataSourceService _service = new();
    private readonly RegionalFormatSettings _regional = RegionalFormatSettings.CreateInternational();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string WriteFile(string name, string text, Encoding encoding)
    {
        var path = Path.Combine(_folder, name);
        // The encoding's preamble goes first, so UTF8Encoding(true) writes the BOM bytes EF BB BF
        // and UTF8Encoding(false) writes none.
        File.WriteAllBytes(path, [.. encoding.GetPreamble(), .. encoding.GetBytes(text)]);
        return path;
    }

    /// <summary>
    /// The quoted Note in the Apple row contains the semicolon delimiter, so it must come back as
    /// one field.
    /// </summary>
    private const string SemicolonText = "Name;Qty;Note\r\nApple;3;\"red; sweet\"\r\nPear;12;plain\r\n";

    [Fact]
    public void AutoSettingsDetectBomSemicolonHeaderAndQuotedDelimiter()
    {
        var path = WriteFile("fruit.csv", SemicolonText, new UTF8Encoding(true));

        // Default settings ask for automatic detection, and 100 is the record cap, well above the
        // two data rows.
        var snapshot = _service.ReadData(path, new DelimitedTextSettings(), true, _regional, 100);

        Assert.Equal(DelimitedTextDelimiterKind.Semicolon, snapshot.EffectiveSettings.Delimiter);
        Assert.Equal(DelimitedTextEncodingKind.Utf8, snapshot.EffectiveSettings.Encoding);
        Assert.Equal("UTF-8 with BOM", snapshot.EncodingDisplayName);
        Assert.Equal(["Name", "Qty", "Note"], snapshot.Fields.Select(field => field.Name));
        // Qty holds only 3 and 12 and is typed Integer.
        Assert.Equal(DataFieldType.Integer, snapshot.Fields[1].FieldType);
        Assert.Equal(2, snapshot.Records.Count);
        Assert.True(snapshot.Records[0].TryGetFieldValue("Note", out var note));
        Assert.Equal("red; sweet", note);
        Assert.True(snapshot.Records[1].TryGetFieldValue("Qty", out var quantity));
        Assert.Equal("12", quantity);
    }

    [Fact]
    public void SavedEditKeepsEncodingDelimiterQuotingAndLineEndings()
    {
        var path = WriteFile("fruit.csv", SemicolonText, new UTF8Encoding(true));
        var settings = new DelimitedTextSettings();
        var editable = _service.ReadEditableData(path, settings, true, _regional, 100);

        // SourceRecordNumbers[1] is the Pear row and column index 2 is Note. The new value
        // contains the delimiter, so it is written quoted.
        var result = _service.SaveEdits(
            path,
            settings,
            true,
            [new DelimitedTextCellEdit(editable.SourceRecordNumbers[1], 2, "green; sour", DataFieldType.Text)],
            editable.SourceLastWriteUtc,
            _regional);

        Assert.Equal(1, result.UpdatedCellCount);
        var bytes = File.ReadAllBytes(path);
        // The BOM, the CRLF endings and the untouched Apple row's quoting are all kept.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        Assert.Equal(
            "Name;Qty;Note\r\nApple;3;\"red; sweet\"\r\nPear;12;\"green; sour\"\r\n",
            Encoding.UTF8.GetString(bytes[3..]));
        var reread = _service.ReadData(path, settings, true, _regional, 100);
        Assert.True(reread.Records[1].TryGetFieldValue("Note", out var note));
        Assert.Equal("green; sour", note);
    }

    [Fact]
    public void SaveIsRefusedWhenTheFileChangedAfterLoading()
    {
        var path = WriteFile("fruit.csv", SemicolonText, new UTF8Encoding(true));
        var editable = _service.ReadEditableData(path, new DelimitedTextSettings(), true, _regional, 100);
        File.AppendAllText(path, "Plum;1;x\r\n");
        // The write time is moved a minute past the loaded value so the change shows in it even if
        // appending alone left it equal.
        File.SetLastWriteTimeUtc(path, editable.SourceLastWriteUtc.UtcDateTime.AddMinutes(1));

        Assert.Throws<InvalidOperationException>(() => _service.SaveEdits(
            path,
            new DelimitedTextSettings(),
            true,
            [new DelimitedTextCellEdit(1, 0, "Quince", DataFieldType.Text)],
            editable.SourceLastWriteUtc,
            _regional));
        // The file still ends with the appended row, so the refused save wrote nothing.
        Assert.EndsWith("Plum;1;x\r\n", File.ReadAllText(path));
    }

    [Fact]
    public void TabSeparatedFileWithoutHeaderGetsColumnNamesAndAllRows()
    {
        var path = WriteFile("codes.txt", "A1\t0012\t2.5\nB2\t0034\t3\n", new UTF8Encoding(false));

        // Without a header row the columns are named Column 1, 2 and 3. Column 2 holds 0012 and
        // 0034, is typed Text and keeps the leading zeros, while 2.5 and 3 make column 3 Decimal.
        // maxRows limits the preview table to one row, but the total still counts both.
        var preview = _service.ReadPreview(path, new DelimitedTextSettings(), false, _regional, maxRows: 1);

        Assert.Equal(DelimitedTextDelimiterKind.Tab, preview.EffectiveSettings.Delimiter);
        Assert.Equal("UTF-8", preview.EncodingDisplayName);
        Assert.Equal(["Column 1", "Column 2", "Column 3"], preview.Fields.Select(field => field.Name));
        Assert.Equal(DataFieldType.Text, preview.Fields[1].FieldType);
        Assert.Equal(DataFieldType.Decimal, preview.Fields[2].FieldType);
        Assert.Equal(2, preview.TotalDataRowCount);
        Assert.Equal(1, preview.PreviewRowCount);
        Assert.Equal("0012", preview.Table.Rows[0][1]);
    }

    [Fact]
    public void ReadDataRefusesMoreRecordsThanTheCap()
    {
        var path = WriteFile("fruit.csv", SemicolonText, new UTF8Encoding(true));

        // A cap of 1 against two data rows throws rather than returning a truncated result.
        Assert.Throws<InvalidDataException>(() =>
            _service.ReadData(path, new DelimitedTextSettings(), true, _regional, 1));
    }
}
