/*
 * Writes a CSV next to a label document, then drives VariableDataSessionService and
 * DataSourceHealthService over it. The tests cover record navigation and its bounds, detection of
 * a source file that changed or disappeared after loading, and drift between the fields the
 * document expects and the CSV header. CreateDocument stores a relative path, so the session
 * resolves items.csv against the document's FilePath.
 */
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Data;

public sealed class VariableDataSessionServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("talviren-session-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private LabelDocument CreateDocument(string csvText)
    {
        File.WriteAllText(Path.Combine(_folder, "items.csv"), csvText);
        // The label file itself is not created; only its FilePath matters, as the anchor for the
        // relative source path.
        var document = new LabelDocument { FilePath = Path.Combine(_folder, "label.slabel") };
        // The expected fields Name and Qty are what the health check compares against the CSV
        // header.
        document.VariableData.DataSource = new DataSourceDefinition
        {
            Kind = DataSourceKind.Csv,
            SourcePath = "items.csv",
            PathMode = DataSourcePathMode.RelativeToDocument,
            FirstRowHasHeaders = true,
            Fields =
            [
                new DataFieldDefinition { Name = "Name", Ordinal = 0 },
                new DataFieldDefinition { Name = "Qty", Ordinal = 1 }
            ]
        };
        return document;
    }

    [Fact]
    public void CsvSessionMovesThroughRecordsAndReportsAChangedThenMissingFile()
    {
        var document = CreateDocument("Name,Qty\nApple,3\nPear,5\nPlum,7\n");

        var session = new VariableDataSessionService().Load(document);

        Assert.Equal(3, session.RecordCount);
        Assert.False(session.SchemaChanged);
        Assert.True(DataSourceHealthService.Evaluate(document, session).IsHealthy);
        // CurrentRecordNumber is one-based, while CurrentRecordIndex and MoveTo are zero-based:
        // MoveTo(2) reaches Plum, the last of three records, and MoveTo(3) is out of range.
        Assert.Equal(1, session.CurrentRecordNumber);
        Assert.False(session.MovePrevious());
        Assert.True(session.MoveNext());
        Assert.True(session.CurrentRecord!.TryGetFieldValue("Name", out var name));
        Assert.Equal("Pear", name);
        Assert.True(session.MoveTo(2));
        Assert.False(session.MoveNext());
        Assert.False(session.MoveTo(3));
        Assert.True(session.MoveFirst());
        Assert.Equal(0, session.CurrentRecordIndex);

        File.AppendAllText(session.SourcePath, "Fig,9\n");
        // Setting the last-write time one minute past the time recorded at load makes the
        // timestamp differ for certain, even if the append alone left it unchanged.
        File.SetLastWriteTimeUtc(session.SourcePath, session.SourceLastWriteUtc!.Value.UtcDateTime.AddMinutes(1));
        Assert.True(session.SourceHasChangedSinceLoad);
        Assert.Contains(
            DataSourceHealthService.Evaluate(document, session).Issues,
            issue => issue.Code == DataSourceHealthIssueCode.SourceFileChanged);

        // Once the file is deleted the report becomes an error, and its first issue is
        // SourceFileMissing.
        File.Delete(session.SourcePath);
        Assert.True(session.SourceFileMissing);
        var report = DataSourceHealthService.Evaluate(document, session);
        Assert.Equal(DataSourceHealthSeverity.Error, report.Severity);
        Assert.Equal(DataSourceHealthIssueCode.SourceFileMissing, report.Issues[0].Code);
    }

    [Fact]
    public void HealthReportsChangedSchemaAndBindingsToMissingFields()
    {
        // The header has Price instead of Qty, so Qty is missing, Price is new, and the text
        // object's binding to Qty has no field to read.
        var document = CreateDocument("Name,Price\nApple,3.5\n");
        document.Objects.Add(new TextObject
        {
            Name = "Label text",
            DataBinding = new ObjectValueBinding { SourceKind = ValueSourceKind.Field, FieldName = "Qty" }
        });

        var session = new VariableDataSessionService().Load(document);
        var report = DataSourceHealthService.Evaluate(document, session);

        Assert.True(session.SchemaChanged);
        // The binding issue comes first and names the object that holds the binding.
        Assert.Equal(DataSourceHealthIssueCode.MissingBoundField, report.Issues[0].Code);
        Assert.Equal("Label text", report.Issues[0].ObjectName);
        Assert.Contains(report.Issues, issue => issue.Code == DataSourceHealthIssueCode.MissingExpectedField && issue.FieldName == "Qty");
        Assert.Contains(report.Issues, issue => issue.Code == DataSourceHealthIssueCode.NewSourceField && issue.FieldName == "Price");
    }
}
