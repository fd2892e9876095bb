/*
 * Calls AccessDataSourceService and AccessDataEditorService in process against the same generated
 * database. The read tests cover data set display text, a capped text preview, and full record
 * snapshots of a view. The save tests cover regional price input and two ways a stale edit is
 * refused. Every save follows a ReadEditableData call, whose rows and write time supply the key,
 * original values and timestamp that PriceEdit and SaveEdits need.
 */
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using Xunit;

namespace TalviRen.Tests.Access;

/// <summary>The App's Access services on their direct OLE DB path (the stand-in provider).</summary>
public sealed class AccessDataServicesTests
{
    [Fact]
    public void GetDataSets_lists_tables_and_queries()
    {
        using var database = new AccessTestDatabase();

        var dataSets = new AccessDataSourceService().GetDataSets(database.FilePath);

        Assert.Equal(
            ["CheapItems (Query)", "Items (Table)", "Log (Table)"],
            dataSets.Select(item => item.DisplayText));
    }

    [Fact]
    public void ReadPreview_fills_a_text_table_capped_at_the_row_count()
    {
        using var database = new AccessTestDatabase();

        var preview = new AccessDataSourceService().ReadPreview(database.FilePath, "Items", 2);

        // Only 2 of the three Items rows are read.
        Assert.Equal(2, preview.PreviewRowCount);
        Assert.Equal(["Id", "Sku", "Price", "InStock", "Added", "Note"], preview.Table.Columns.Cast<System.Data.DataColumn>().Select(column => column.ColumnName));
        // Preview cells are all strings. The boolean reads True, the date is in round-trip format,
        // and a NULL Note becomes an empty string.
        Assert.Equal(["1", "A-1", "2.5", "True", "2024-01-02T10:00:00.0000000", ""], preview.Table.Rows[0].ItemArray);
    }

    [Fact]
    public void ReadData_returns_every_row_as_record_contexts()
    {
        using var database = new AccessTestDatabase();

        // CheapItems keeps rows with Price below 5, so of the three items only A-1 (2.5) and C-3
        // (4) appear.
        var snapshot = new AccessDataSourceService().ReadData(database.FilePath, "CheapItems");

        Assert.Equal([DataFieldType.Text, DataFieldType.Decimal], snapshot.Fields.Select(field => field.FieldType));
        Assert.Equal(["A-1", "C-3"], snapshot.Records.Select(record => record.Fields["Sku"]));
        // An integral currency value reads back as 4 with no trailing decimals.
        Assert.Equal("4", snapshot.Records[1].Fields["Price"]);
    }

    [Theory]
    [InlineData("9,75", "9.75")]
    [InlineData("9.75", "9.75")]
    [InlineData("1.009,75", "1009.75")]
    public void SaveEdits_writes_a_regional_edit_that_a_later_read_returns(string price, string stored)
    {
        using var database = new AccessTestDatabase();
        var editor = new AccessDataEditorService();
        var regional = RegionalFormatSettings.CreateVietnamese();
        var loaded = editor.ReadEditableData(database.FilePath, "Items", regional);

        var result = editor.SaveEdits(database.FilePath, "Items", [PriceEdit(loaded, price)], loaded.SourceLastWriteUtc, regional);

        Assert.True(loaded.IsEditable, loaded.EditabilityMessage);
        // The loaded grid still shows the regional text of the pre-save value.
        Assert.Equal("7,25", loaded.Table.Rows[1]["Price"]);
        Assert.True(loaded.Fields.Single(field => field.Name == "Id").IsReadOnly);
        Assert.Equal((1, 1), (result.UpdatedRowCount, result.UpdatedCellCount));
        Assert.Equal(stored, new AccessDataSourceService().ReadData(database.FilePath, "Items").Records[1].Fields["Price"]);
    }

    [Fact]
    public void SaveEdits_refuses_edits_made_on_stale_data()
    {
        using var database = new AccessTestDatabase();
        var editor = new AccessDataEditorService();
        var regional = RegionalFormatSettings.CreateVietnamese();
        var stale = editor.ReadEditableData(database.FilePath, "Items", regional);
        // This first save succeeds and moves the file's write time, so stale.SourceLastWriteUtc no
        // longer matches the file.
        var saved = editor.SaveEdits(database.FilePath, "Items", [PriceEdit(stale, "9,75")], stale.SourceLastWriteUtc, regional);

        // Passing the old write time fails the file check with InvalidOperationException.
        var fileChanged = Assert.Throws<InvalidOperationException>(
            () => editor.SaveEdits(database.FilePath, "Items", [PriceEdit(stale, "1,5")], stale.SourceLastWriteUtc, regional));
        // The new write time passes the file check. However, the edit's original value comes from
        // the stale read (7.25) while the stored price is now 9.75, so the row check throws a
        // concurrency exception.
        Assert.Throws<System.Data.DBConcurrencyException>(
            () => editor.SaveEdits(database.FilePath, "Items", [PriceEdit(stale, "1,5")], saved.SourceLastWriteUtc, regional));

        Assert.Contains("changed after the Data Editor loaded it", fileChanged.Message);
        // Neither refused save changed the price written by the first save.
        Assert.Equal("9.75", new AccessDataSourceService().ReadData(database.FilePath, "Items").Records[1].Fields["Price"]);
    }

    /// <summary>
    /// Builds a one-cell Price edit on the second row, keyed by Id, with the original value taken
    /// from the editable read.
    /// </summary>
    private static AccessRowEdit PriceEdit(AccessEditableData loaded, string price) => new()
    {
        RowIndex = 1,
        KeyValues = [new AccessKeyValue("Id", loaded.Rows[1].KeyValues["Id"], DataFieldType.Integer, "Int32")],
        Cells = [new AccessCellEdit("Price", price, loaded.Rows[1].OriginalValues["Price"], DataFieldType.Decimal, "Decimal", true)]
    };
}
