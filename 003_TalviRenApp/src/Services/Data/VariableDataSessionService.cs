/*
 * Loads the rows and fields of the data source a label document is connected to and packages them
 * as a VariableDataSession. Load validates the stored definition and picks a reader by kind: SQL
 * Server goes through a saved connection profile, while Excel, Access and delimited text are read
 * from a file path resolved against the document. Each branch fills the same set of locals:
 * fields, records, display path, data-set name, summary text, and file timestamp and size. Load
 * then compares the fields just read with the fields stored in the document to flag a changed
 * layout. It applies the document's regional formatting to every record before returning the
 * session.
 */
using System.IO;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;

namespace TalviRen.App.Services.Data;

public sealed class VariableDataSessionService : IVariableDataSessionService
{
    private readonly IExcelDataSourceService _excelDataSourceService;
    private readonly IDelimitedTextDataSourceService _delimitedTextDataSourceService;
    private readonly IAccessDataSourceService _accessDataSourceService;
    private readonly ISqlServerDataSourceService _sqlServerDataSourceService;
    private readonly SqlServerConnectionProfileStore _sqlServerConnectionProfileStore;

    /// <summary>
    /// Builds the production readers and the profile store; the internal overloads below chain to
    /// the full constructor so callers can replace some readers and keep defaults for the rest.
    /// </summary>
    public VariableDataSessionService()
        : this(
            new PasswordAwareExcelDataSourceService(),
            new DelimitedTextDataSourceService(),
            new AccessDataSourceService(),
            new SqlServerDataSourceService(),
            new SqlServerConnectionProfileStore())
    {
    }

    internal VariableDataSessionService(
        IExcelDataSourceService excelDataSourceService,
        IDelimitedTextDataSourceService delimitedTextDataSourceService)
        : this(
            excelDataSourceService,
            delimitedTextDataSourceService,
            new AccessDataSourceService(),
            new SqlServerDataSourceService(),
            new SqlServerConnectionProfileStore())
    {
    }

    internal VariableDataSessionService(
        IExcelDataSourceService excelDataSourceService,
        IDelimitedTextDataSourceService delimitedTextDataSourceService,
        IAccessDataSourceService accessDataSourceService)
        : this(
            excelDataSourceService,
            delimitedTextDataSourceService,
            accessDataSourceService,
            new SqlServerDataSourceService(),
            new SqlServerConnectionProfileStore())
    {
    }

    /// <summary>
    /// Every dependency is required, because Load reaches one of them for each supported kind.
    /// </summary>
    internal VariableDataSessionService(
        IExcelDataSourceService excelDataSourceService,
        IDelimitedTextDataSourceService delimitedTextDataSourceService,
        IAccessDataSourceService accessDataSourceService,
        ISqlServerDataSourceService sqlServerDataSourceService,
        SqlServerConnectionProfileStore sqlServerConnectionProfileStore)
    {
        _excelDataSourceService = excelDataSourceService
            ?? throw new ArgumentNullException(nameof(excelDataSourceService));
        _delimitedTextDataSourceService = delimitedTextDataSourceService
            ?? throw new ArgumentNullException(nameof(delimitedTextDataSourceService));
        _accessDataSourceService = accessDataSourceService
            ?? throw new ArgumentNullException(nameof(accessDataSourceService));
        _sqlServerDataSourceService = sqlServerDataSourceService
            ?? throw new ArgumentNullException(nameof(sqlServerDataSourceService));
        _sqlServerConnectionProfileStore = sqlServerConnectionProfileStore
            ?? throw new ArgumentNullException(nameof(sqlServerConnectionProfileStore));
    }

    public VariableDataSession Load(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // A missing VariableData section and a missing DataSource are treated the same and both
        // raise the exception below.
        DataSourceDefinition? dataSource = document.VariableData?.DataSource;
        if (dataSource is null)
        {
            throw new InvalidOperationException("This label document is not connected to a data source.");
        }

        // Rejects kinds outside the Excel..SqlServer range of enum values; a kind inside that
        // range that is not SqlServer, Excel or Access falls through to the delimited-text branch.
        if (dataSource.Kind is < DataSourceKind.Excel or > DataSourceKind.SqlServer)
        {
            throw new NotSupportedException(
                $"The data source type '{dataSource.Kind}' is not supported by the runtime session yet.");
        }

        // Each branch must assign all of these, because the compiler's definite-assignment check
        // depends on every path setting them before the session is built.
        IReadOnlyList<DataFieldDefinition> fields;
        IReadOnlyList<VariableDataRecordContext> records;
        string resolvedPath;
        string dataSetName;
        string usedRangeText;
        DateTimeOffset? lastWriteUtc;
        long? length;

        if (dataSource.Kind == DataSourceKind.SqlServer)
        {
            // The connection reference names a locally stored profile rather than holding
            // connection details, so a document moved to another computer stops here until it is
            // reconnected.
            if (string.IsNullOrWhiteSpace(dataSource.ConnectionReference))
            {
                throw new InvalidOperationException(
                    "The connected SQL Server data source does not contain a local connection profile reference. "
                    + "Use Data > Change SQL Server Data to reconnect it on this computer.");
            }

            if (string.IsNullOrWhiteSpace(dataSource.DataSetName))
            {
                throw new InvalidOperationException("The connected SQL Server data source does not specify a table or view.");
            }

            SqlServerConnectionProfile profile = _sqlServerConnectionProfileStore.LoadRequired(dataSource.ConnectionReference);
            // The same 100_000 argument is passed to every reader in this method; keep them in
            // step if it changes.
            SqlServerDataSnapshot snapshot = _sqlServerDataSourceService.ReadData(
                profile,
                dataSource.DataSetName,
                100_000);

            fields = snapshot.Fields;
            records = snapshot.Records;
            // With no file path to show, the session's SourcePath holds "server / database", for
            // example "SQL01 / Labels".
            resolvedPath = profile.Server + " / " + profile.Database;
            dataSetName = dataSource.DataSetName;
            usedRangeText = $"{snapshot.Records.Count:N0} record(s) · {snapshot.Fields.Count:N0} field(s) · " +
                            $"{profile.Server} / {profile.Database}";
            // There is no file behind a SQL Server source, so the timestamp and size stay null.
            lastWriteUtc = null;
            length = null;
        }
        else
        {
            // A null, blank or missing path is reported as FileNotFoundException, and the
            // unresolved path goes into the exception's FileName.
            resolvedPath = DataSourcePathResolver.ResolvePath(document, dataSource);
            if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath))
            {
                throw new FileNotFoundException(
                    "The connected data source file could not be found.",
                    resolvedPath);
            }

            // The timestamp and size are taken before the file is read, so they describe the file
            // as it was when loading started.
            FileInfo fileInfo = new(resolvedPath);
            lastWriteUtc = fileInfo.LastWriteTimeUtc;
            length = fileInfo.Length;

            // Excel, Access and delimited text share the file checks above; only the reader call
            // and the summary text differ below.
            if (dataSource.Kind == DataSourceKind.Excel)
            {
                if (string.IsNullOrWhiteSpace(dataSource.DataSetName))
                {
                    throw new InvalidOperationException("The connected Excel data source does not specify a worksheet.");
                }

                ExcelDataSnapshot snapshot = _excelDataSourceService.ReadData(
                    resolvedPath,
                    dataSource.DataSetName,
                    dataSource.FirstRowHasHeaders,
                    100_000);

                fields = snapshot.Fields;
                records = snapshot.Records;
                dataSetName = dataSource.DataSetName;
                usedRangeText = snapshot.UsedRangeText;
            }
            else if (dataSource.Kind == DataSourceKind.Access)
            {
                if (string.IsNullOrWhiteSpace(dataSource.DataSetName))
                {
                    throw new InvalidOperationException(
                        "The connected Access data source does not specify a table or saved query.");
                }

                AccessDataSnapshot snapshot = _accessDataSourceService.ReadData(
                    resolvedPath,
                    dataSource.DataSetName,
                    100_000);

                fields = snapshot.Fields;
                records = snapshot.Records;
                dataSetName = dataSource.DataSetName;
                usedRangeText = $"{snapshot.Records.Count:N0} record(s) · {snapshot.Fields.Count:N0} field(s) · " +
                                $"{snapshot.ProviderName}";
            }
            else
            {
                // Delimited text has no named data set, so the file name stands in, and the reader
                // also receives the regional formatting and the delimiter settings stored in the
                // definition.
                DelimitedTextDataSnapshot snapshot = _delimitedTextDataSourceService.ReadData(
                    resolvedPath,
                    dataSource.DelimitedText,
                    dataSource.FirstRowHasHeaders,
                    document.RegionalFormatting,
                    100_000);

                fields = snapshot.Fields;
                records = snapshot.Records;
                dataSetName = Path.GetFileName(resolvedPath);
                // This summary uses the snapshot's TotalDataRowCount, not the number of loaded
                // records that the SQL Server and Access summaries count.
                usedRangeText = $"{snapshot.TotalDataRowCount:N0} record(s) · {snapshot.Fields.Count:N0} field(s) · " +
                                $"{snapshot.DelimiterDisplayName} · {snapshot.EncodingDisplayName}";
            }
        }

        // The comparison runs on the fields just read, before any record is changed, and it only
        // sets a flag: a changed layout still produces a usable session.
        bool schemaChanged = !SchemasMatch(dataSource.Fields, fields);

        // Normalize every record with the document's regional formatting so
        // the whole session works with the same final values.
        foreach (VariableDataRecordContext record in records)
        {
            record.ApplyRegionalFormatting(document.RegionalFormatting);
        }

        // LoadedAtUtc records when this load finished, separate from the source file's own
        // last-write time.
        return new VariableDataSession
        {
            DataSourceId = dataSource.Id,
            SourcePath = resolvedPath,
            DataSetName = dataSetName,
            Fields = fields,
            Records = records,
            LoadedAtUtc = DateTimeOffset.UtcNow,
            SourceLastWriteUtc = lastWriteUtc,
            SourceLengthBytes = length,
            UsedRangeText = usedRangeText,
            SchemaChanged = schemaChanged
        };
    }

    /// <summary>
    /// Two layouts match only if they have the same count and each position has the same Ordinal
    /// and a case-insensitively equal Name; stored [Name@0, Price@1] matches read [NAME@0,
    /// Price@1], but swapping the two columns or adding a third does not.
    /// </summary>
    private static bool SchemasMatch(
        IReadOnlyList<DataFieldDefinition> expected,
        IReadOnlyList<DataFieldDefinition> actual)
    {
        if (expected.Count != actual.Count)
        {
            return false;
        }

        for (int index = 0; index < expected.Count; index++)
        {
            DataFieldDefinition left = expected[index];
            DataFieldDefinition right = actual[index];

            if (!string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
                || left.Ordinal != right.Ordinal)
            {
                return false;
            }
        }

        return true;
    }
}
