/*
 * Exercises the App-side bridge client against a fresh AccessTestDatabase: reading rows into
 * record snapshots, saving a regional grid edit, and surfacing a bridge failure. Each test builds
 * its own database file and passes the client the bridge executable path from the test output
 * directory. So no test sees another's edits.
 */
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using Xunit;

namespace TalviRen.Tests.Access;

public sealed class AccessBridgeClientTests
{
    [Fact]
    public void ReadData_maps_the_bridge_rows_into_record_contexts()
    {
        using var database = new AccessTestDatabase();
        var client = new AccessBridgeClient(AccessTestDatabase.BridgePath);

        var snapshot = client.ReadData(database.FilePath, "Items", 100);

        Assert.Equal("Microsoft.ACE.OLEDB.16.0", snapshot.ProviderName);
        // Field types come back in column order. Both Sku and the MEMO Note map to Text, and the
        // CURRENCY Price maps to Decimal.
        Assert.Equal(
            [DataFieldType.Integer, DataFieldType.Text, DataFieldType.Decimal, DataFieldType.Boolean, DataFieldType.DateTime, DataFieldType.Text],
            snapshot.Fields.Select(field => field.FieldType));
        // Record indexes are zero-based and follow the order in which rows are read.
        Assert.Equal([0, 1, 2], snapshot.Records.Select(record => record.RecordIndex));
        Assert.Equal("B-2", snapshot.Records[1].Fields["Sku"]);
        // No regional settings are passed to ReadData, and the decimal comes back with a dot
        // separator.
        Assert.Equal("7.25", snapshot.Records[1].Fields["Price"]);
        Assert.Equal("True", snapshot.Records[0].Fields["InStock"]);
        Assert.Equal("2024-01-02T10:00:00.0000000", snapshot.Records[0].Fields["Added"]);
        // A database NULL stays null in the record rather than becoming an empty string.
        Assert.Null(snapshot.Records[0].Fields["Note"]);
    }

    [Fact]
    public void SaveEdits_sends_the_regional_grid_text_and_line_breaks_as_a_canonical_edit()
    {
        using var database = new AccessTestDatabase();
        var client = new AccessBridgeClient(AccessTestDatabase.BridgePath);
        var regional = RegionalFormatSettings.CreateVietnamese();
        // The editable read formats values with the Vietnamese settings, which is why the grid
        // shows 7,25 for a stored 7.25.
        var loaded = client.ReadEditableData(database.FilePath, "Items", regional, 100);
        var row = loaded.Rows[1];
        // Row index 1 is the second row (Id 2). Its key and original values are taken from the
        // editable read, so the edit describes the row as it was loaded.
        AccessRowEdit edit = new()
        {
            RowIndex = 1,
            KeyValues = [new AccessKeyValue("Id", row.KeyValues["Id"], DataFieldType.Integer, "Int32")],
            Cells =
            [
                new AccessCellEdit("Price", "9,75", row.OriginalValues["Price"], DataFieldType.Decimal, "Decimal", true),
                new AccessCellEdit("Note", "Keep dry\r\nFragile", row.OriginalValues["Note"], DataFieldType.Text, "String", true)
            ]
        };

        // The write time captured by the read is passed back so the save can be checked against
        // the file's current time.
        var result = client.SaveEdits(database.FilePath, "Items", [edit], loaded.SourceLastWriteUtc, regional);

        var saved = client.ReadData(database.FilePath, "Items", 100).Records[1].Fields;
        // The save does not touch the loaded table or original values; they still hold the
        // pre-edit text.
        Assert.Equal("7,25", loaded.Table.Rows[1]["Price"]);
        Assert.Equal("Handle with care\r\nKeep dry", row.OriginalValues["Note"]);
        // Two changed cells on one row give the counts (1, 2).
        Assert.Equal((1, 2), (result.UpdatedRowCount, result.UpdatedCellCount));
        // The returned time is the file's new write time, the value a following save would need to
        // pass.
        Assert.Equal(File.GetLastWriteTimeUtc(database.FilePath), result.SourceLastWriteUtc.UtcDateTime);
        // The comma input is stored as 9.75, and the CRLF line break in Note survives unchanged.
        Assert.Equal(("9.75", "Keep dry\r\nFragile"), (saved["Price"], saved["Note"]));
    }

    [Fact]
    public void A_failed_bridge_request_throws_with_the_bridge_message()
    {
        using var database = new AccessTestDatabase();
        var client = new AccessBridgeClient(AccessTestDatabase.BridgePath);

        var exception = Assert.Throws<InvalidOperationException>(() => client.ReadData(database.FilePath, "Missing", 100));

        // The exception message equals the bridge's own text for an unknown data set.
        Assert.Equal("The Access table or query 'Missing' could not be found. It may have been renamed or removed.", exception.Message);
    }
}
