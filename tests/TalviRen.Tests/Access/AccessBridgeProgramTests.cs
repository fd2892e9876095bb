/*
 * Runs the bridge executable as a child process through AccessTestDatabase.RunBridge, with one XML
 * request and one XML response per run. The tests cover listing data sets, a capped preview, and
 * field metadata for an editable table versus a read-only view. They also cover refusing a save
 * after the file's write time moved, and rejecting a file that is not an Access database. A failed
 * request still yields a response object with Success false, together with a nonzero exit code, so
 * both are checked.
 */
using TalviRen.AccessBridge;
using Xunit;

namespace TalviRen.Tests.Access;

public sealed class AccessBridgeProgramTests
{
    [Fact]
    public void GetDataSets_lists_tables_and_views_with_their_kinds()
    {
        using var database = new AccessTestDatabase();

        // The expected list is in name order, and the view reports its kind as Query.
        var (response, exitCode) = AccessTestDatabase.RunBridge(Request("GetDataSets", database.FilePath));

        Assert.Equal(0, exitCode);
        Assert.True(response.Success, response.ErrorMessage);
        Assert.Equal(
            ["CheapItems:Query", "Items:Table", "Log:Table"],
            response.DataSets.Select(item => item.Name + ":" + item.Kind));
    }

    [Fact]
    public void ReadPreview_stops_at_the_asked_row_count()
    {
        using var database = new AccessTestDatabase();
        var request = Request("ReadPreview", database.FilePath, "Items");
        // Items holds three rows, so a limit of 2 makes the cap visible.
        request.MaximumRows = 2;

        var (response, _) = AccessTestDatabase.RunBridge(request);

        Assert.True(response.Success, response.ErrorMessage);
        Assert.Equal(["Id", "Sku", "Price", "InStock", "Added", "Note"], response.Fields.Select(field => field.Name));
        // Preview fields are all flagged read-only, even on a keyed table.
        Assert.All(response.Fields, field => Assert.True(field.IsReadOnly));
        // Values[1] is the Sku column by position.
        Assert.Equal(["A-1", "B-2"], response.Rows.Select(row => row.Values[1].Value));
    }

    [Fact]
    public void ReadEditableData_marks_the_key_and_read_only_fields()
    {
        using var database = new AccessTestDatabase();

        var (table, _) = AccessTestDatabase.RunBridge(Request("ReadEditableData", database.FilePath, "Items"));
        // The same operation runs on the table and on the view so their editability can be
        // compared.
        var (view, _) = AccessTestDatabase.RunBridge(Request("ReadEditableData", database.FilePath, "CheapItems"));

        Assert.True(table.Success, table.ErrorMessage);
        Assert.True(table.IsEditable);
        Assert.Equal("Table", table.DataSetKind);
        // The write time travels as ticks, the number a later SaveEdits must send back as
        // ExpectedSourceLastWriteUtcTicks.
        Assert.Equal(File.GetLastWriteTimeUtc(database.FilePath).Ticks, table.SourceLastWriteUtcTicks);
        var id = table.Fields.Single(field => field.Name == "Id");
        // The COUNTER key is the only read-only field on the table, as the next assertion
        // confirms.
        Assert.True(id.IsPrimaryKey && id.IsAutoIncrement && id.IsReadOnly);
        Assert.All(table.Fields.Where(field => field.Name != "Id"), field => Assert.False(field.IsReadOnly));
        // Note, declared MEMO, is flagged long, and Sku keeps the size from its TEXT(20)
        // declaration.
        Assert.True(table.Fields.Single(field => field.Name == "Note").IsLong);
        Assert.Equal(20, table.Fields.Single(field => field.Name == "Sku").ColumnSize);

        Assert.True(view.Success, view.ErrorMessage);
        Assert.False(view.IsEditable);
        Assert.Equal("Query", view.DataSetKind);
        Assert.All(view.Fields, field => Assert.True(field.IsReadOnly));
    }

    [Fact]
    public void SaveEdits_is_refused_when_the_file_changed_after_the_read()
    {
        using var database = new AccessTestDatabase();
        var (loaded, _) = AccessTestDatabase.RunBridge(Request("ReadEditableData", database.FilePath, "Items"));
        // Moving the write time one minute forward after the read makes the ticks captured by the
        // read out of date.
        File.SetLastWriteTimeUtc(database.FilePath, File.GetLastWriteTimeUtc(database.FilePath).AddMinutes(1));

        var (saved, exitCode) = AccessTestDatabase.RunBridge(SaveRequest(database.FilePath, loaded.SourceLastWriteUtcTicks));
        var (reread, _) = AccessTestDatabase.RunBridge(Request("ReadData", database.FilePath, "Items"));

        Assert.NotEqual(0, exitCode);
        Assert.False(saved.Success);
        Assert.Contains("changed after the Data Editor loaded it", saved.ErrorMessage);
        // Values[2] is Price. It still reads 7.25 for Id 2, so the refused save changed nothing.
        Assert.Equal("7.25", reread.Rows[1].Values[2].Value);
    }

    [Fact]
    public void A_file_that_is_not_accdb_or_mdb_is_answered_with_a_failure()
    {
        using var database = new AccessTestDatabase();
        var textFile = Path.Combine(database.Directory.FullName, "labels.csv");
        // The extra file sits inside the temp directory, so Dispose removes it with the database.
        File.WriteAllText(textFile, "Sku\nA-1\n");

        var (response, exitCode) = AccessTestDatabase.RunBridge(Request("GetDataSets", textFile));

        Assert.NotEqual(0, exitCode);
        Assert.False(response.Success);
        Assert.Equal("D7.3 supports Microsoft Access .accdb and .mdb files.", response.ErrorMessage);
    }

    /// <summary>
    /// DataSetName defaults to empty for operations on the whole file, such as GetDataSets.
    /// </summary>
    private static AccessBridgeRequest Request(string operation, string filePath, string dataSetName = "")
        => new() { Operation = operation, FilePath = filePath, DataSetName = dataSetName };

    /// <summary>Row 2 (Id 2): Price 7.25 to 9.75 and InStock False to True.</summary>
    private static AccessBridgeRequest SaveRequest(string filePath, long expectedTicks)
    {
        // Unlike the App client, this request carries invariant text with a dot decimal. Each cell
        // pairs its new value with the value that was read.
        var request = Request("SaveEdits", filePath, "Items");
        // The save is made against this write time; when it differs from the file's current time,
        // the save fails, as the test above checks.
        request.ExpectedSourceLastWriteUtcTicks = expectedTicks;
        var edit = new AccessBridgeRowEdit { RowIndex = 1 };
        edit.KeyValues.Add(new AccessBridgeNamedValue { Name = "Id", FieldType = "Integer", StorageType = "Int32", Value = "2" });
        edit.Cells.Add(new AccessBridgeCellEdit { FieldName = "Price", FieldType = "Decimal", StorageType = "Decimal", IsNullable = true, NewValue = "9.75", OriginalValue = "7.25" });
        edit.Cells.Add(new AccessBridgeCellEdit { FieldName = "InStock", FieldType = "Boolean", StorageType = "Boolean", IsNullable = true, NewValue = "True", OriginalValue = "False" });
        request.Edits.Add(edit);
        return request;
    }
}
