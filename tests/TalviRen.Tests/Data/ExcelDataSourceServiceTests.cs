/*
 * Builds a small two-sheet workbook in a temporary folder with the Open XML SDK and checks
 * PasswordAwareExcelDataSourceService against it. The tests cover listing sheets with their hidden
 * state, preview and full reads that use a header row, and the editable view that marks formula
 * cells read-only. They also cover saving cell edits while keeping formulas, and refusing formula
 * edits and encrypted files. Each test calls CreateWorkbook afresh, which writes the same file
 * name into the folder that belongs to that test instance, and Dispose removes the folder.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using Xunit;

namespace TalviRen.Tests.Data;

public sealed class ExcelDataSourceServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named folder
    /// and no workbook file is shared between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("talviren-xlsx-").FullName;
    private readonly PasswordAwareExcelDataSourceService _service = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Items has a header row and two data rows whose column C holds formulas with cached results
    /// of 6 and 10, so the stored values can be read without recalculating; Lookup is marked hidden
    /// so IsHidden can be checked.
    /// </summary>
    private string CreateWorkbook()
    {
        var path = Path.Combine(_folder, "items.xlsx");
        // The using declaration disposes the document when the method ends, which saves and closes
        // the package before the path is handed to the service.
        using var document = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        var sheets = workbookPart.Workbook.AppendChild(new Sheets());
        AddSheet(workbookPart, sheets, 1, "Items", null,
            new Row(Text("A1", "Name"), Text("B1", "Qty"), Text("C1", "Total")) { RowIndex = 1 },
            new Row(Text("A2", "Apple"), Number("B2", "3"), Formula("C2", "B2*2", "6")) { RowIndex = 2 },
            new Row(Text("A3", "Pear"), Number("B3", "5"), Formula("C3", "B3*2", "10")) { RowIndex = 3 });
        AddSheet(workbookPart, sheets, 2, "Lookup", SheetStateValues.Hidden,
            new Row(Text("A1", "Code")) { RowIndex = 1 });
        return path;
    }

    /// <summary>
    /// Each sheet needs its own WorksheetPart and a Sheet entry whose Id is the relationship id of
    /// that part; State is set only when one is given, so a visible sheet carries no State
    /// attribute.
    /// </summary>
    private static void AddSheet(WorkbookPart workbookPart, Sheets sheets, uint id, string name, SheetStateValues? state, params Row[] rows)
    {
        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        worksheetPart.Worksheet = new Worksheet(new SheetData(rows));
        var sheet = new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = id, Name = name };
        if (state is not null)
        {
            sheet.State = state;
        }

        sheets.Append(sheet);
    }

    /// <summary>
    /// Inline strings keep the text in the cell itself, so the workbook needs no shared string
    /// table.
    /// </summary>
    private static Cell Text(string reference, string text) =>
        new() { CellReference = reference, DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) };

    /// <summary>
    /// With no DataType set, Open XML treats the cell value as a number.
    /// </summary>
    private static Cell Number(string reference, string value) =>
        new() { CellReference = reference, CellValue = new CellValue(value) };

    /// <summary>
    /// The cell keeps both the formula and its cached result, which is the value readers see.
    /// </summary>
    private static Cell Formula(string reference, string formula, string cachedValue) =>
        new() { CellReference = reference, CellFormula = new CellFormula(formula), CellValue = new CellValue(cachedValue) };

    [Fact]
    public void WorkbookSheetsPreviewRecordsAndFormulaCellsAreRead()
    {
        var path = CreateWorkbook();

        var workbook = _service.InspectWorkbook(path);
        // A limit of one preview row makes PreviewRowCount 1, while TotalDataRowCount still counts
        // both data rows under the header.
        var preview = _service.ReadPreview(path, "Items", true, 1);
        var snapshot = _service.ReadData(path, "Items", true, 100);
        var editable = _service.ReadEditableData(path, "Items", true, maxPreviewRows: 100);

        Assert.Equal(["Items", "Lookup"], workbook.Worksheets.Select(sheet => sheet.ToString()));
        Assert.Equal([false, true], workbook.Worksheets.Select(sheet => sheet.IsHidden));
        Assert.Equal(["Name", "Qty", "Total"], preview.Fields.Select(field => field.Name));
        // Qty holds only 3 and 5, so type detection settles on Integer.
        Assert.Equal(DataFieldType.Integer, preview.Fields[1].FieldType);
        Assert.Equal((2, 1), (preview.TotalDataRowCount, preview.PreviewRowCount));
        Assert.Equal("A1:C3", preview.UsedRangeText);
        Assert.Equal(2, snapshot.Records.Count);
        Assert.True(snapshot.Records[1].TryGetFieldValue("Total", out var total));
        Assert.Equal("10", total);
        // Source row numbers are worksheet rows: the header takes row 1, so Apple and Pear are
        // rows 2 and 3.
        Assert.Equal([2, 3], editable.SourceRowNumbers);
        Assert.Equal(2, editable.FormulaCellCount);
        // A coordinate pairs the worksheet row number with a zero-based column index, so (3, 2) is
        // the formula cell C3 and (3, 1) is the plain number in B3.
        Assert.Contains(new ExcelCellCoordinate(3, 2), editable.ReadOnlyCells);
        Assert.DoesNotContain(new ExcelCellCoordinate(3, 1), editable.ReadOnlyCells);
    }

    [Fact]
    public void SavedEditChangesOnlyTheEditedCellsAndKeepsFormulas()
    {
        var path = CreateWorkbook();
        var editable = _service.ReadEditableData(path, "Items", true, maxPreviewRows: 100);

        // Both edits use the same coordinate form: A3 changes from Pear to Quince, and B2 changes
        // from 3 to 4.
        var result = _service.SaveEdits(
            path,
            "Items",
            true,
            [new ExcelCellEdit(3, 0, "Quince", DataFieldType.Text), new ExcelCellEdit(2, 1, "4", DataFieldType.Integer)],
            editable.SourceLastWriteUtc,
            RegionalFormatSettings.CreateInternational());

        Assert.Equal(2, result.UpdatedCellCount);
        var snapshot = _service.ReadData(path, "Items", true, 100);
        Assert.True(snapshot.Records[1].TryGetFieldValue("Name", out var name));
        Assert.Equal("Quince", name);
        Assert.True(snapshot.Records[0].TryGetFieldValue("Name", out var untouched));
        Assert.Equal("Apple", untouched);
        using var document = SpreadsheetDocument.Open(path, false);
        var cells = document.WorkbookPart!.WorksheetParts.First().Worksheet!.Descendants<Cell>()
            .ToDictionary(cell => cell.CellReference!.Value!);
        Assert.Equal("4", cells["B2"].CellValue!.Text);
        // Writing an Integer edit leaves DataType unset, the same numeric form the fixture used,
        // instead of turning the cell into a string.
        Assert.Null(cells["B2"].DataType);
        // Both formulas survive the save even though a cell they depend on was edited.
        Assert.Equal("B2*2", cells["C2"].CellFormula!.Text);
        Assert.Equal("B3*2", cells["C3"].CellFormula!.Text);
    }

    [Fact]
    public void SaveRefusesFormulaCellsAndEncryptedWorkbooks()
    {
        var path = CreateWorkbook();
        var editable = _service.ReadEditableData(path, "Items", true, maxPreviewRows: 100);
        var encryptedPath = Path.Combine(_folder, "locked.xlsx");
        // Writes a short fixed header with no workbook content; the test expects the service to
        // classify the file as password-encrypted from these bytes alone.
        File.WriteAllBytes(encryptedPath, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0, 0, 0]);

        // C2 holds a formula, so an edit aimed at it makes the whole save throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _service.SaveEdits(
            path,
            "Items",
            true,
            [new ExcelCellEdit(2, 2, "7", DataFieldType.Integer)],
            editable.SourceLastWriteUtc,
            RegionalFormatSettings.CreateInternational()));
        Assert.True(PasswordAwareExcelDataSourceService.IsPasswordEncryptedWorkbook(encryptedPath));
        // The encrypted file is rejected with NotSupportedException even though a sheet name is
        // supplied.
        Assert.Throws<NotSupportedException>(() => _service.ReadEditableData(encryptedPath, "Items", true, maxPreviewRows: 100));
    }
}
