/*
 * Client for the Access compatibility bridge (001_TalviRenAccessBridge), used when no 64-bit ACE
 * provider is registered for the App. Each call starts the bridge executable that ships beside the
 * App, passes the session password for the file in TALVIREN_ACCESS_PASSWORD, writes one XML request
 * to its standard input and reads the XML response from its standard output (both UTF-8, CR written
 * as a character reference so a CR LF in a value crosses the bridge unchanged). The
 * response is mapped into the same types the direct OLE DB path returns; Success=false becomes an
 * InvalidOperationException carrying the bridge's message.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using TalviRen.AccessBridge;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Each public method builds one request named by its operation, sends it through Execute and maps
/// the response. No state is kept between calls apart from the bridge path.
/// </summary>
internal sealed class AccessBridgeClient
{
    /// <summary>
    /// XmlSerializer instances are costly to build, so one per type is created once and shared by
    /// every client. Serialize and Deserialize may be called on them from several threads.
    /// </summary>
    private static readonly XmlSerializer RequestSerializer = new(typeof(AccessBridgeRequest));
    private static readonly XmlSerializer ResponseSerializer = new(typeof(AccessBridgeResponse));
    private readonly string _bridgePath;

    /// <summary>
    /// The default bridge path is the application's base directory plus the executable name, which
    /// carries the .exe suffix only on Windows.
    /// </summary>
    public AccessBridgeClient()
        : this(Path.Combine(
            AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "TalviRen.AccessBridge.exe" : "TalviRen.AccessBridge"))
    {
    }

    /// <summary>
    /// Lets a caller point the client at a bridge executable in another location.
    /// </summary>
    internal AccessBridgeClient(string bridgePath)
    {
        _bridgePath = bridgePath;
    }

    public IReadOnlyList<AccessDataSetInfo> GetDataSets(string filePath)
    {
        // Only the name and kind of each data set are kept from the response.
        AccessBridgeResponse response = Execute(new AccessBridgeRequest { Operation = "GetDataSets", FilePath = filePath });
        return response.DataSets
            .Select(item => new AccessDataSetInfo { Name = item.Name, Kind = item.Kind })
            .ToList();
    }

    public AccessDataPreview ReadPreview(string filePath, string dataSetName, int maximumPreviewRows)
    {
        AccessBridgeResponse response = Execute(new AccessBridgeRequest
        {
            Operation = "ReadPreview",
            FilePath = filePath,
            DataSetName = dataSetName,
            MaximumRows = maximumPreviewRows
        });
        IReadOnlyList<DataFieldDefinition> fields = MapFields(response.Fields);
        DataTable table = new();
        foreach (DataFieldDefinition field in fields)
        {
            // Columns are named by display name and hold text only, whatever the field type.
            table.Columns.Add(field.DisplayName, typeof(string));
        }

        foreach (AccessBridgeRow row in response.Rows)
        {
            // Values are placed by position, so they must arrive in field order. A null value is
            // shown as an empty string, so the preview does not tell null from empty.
            table.Rows.Add(row.Values.Select(value => (object)(ToCanonical(value) ?? string.Empty)).ToArray());
        }

        return new AccessDataPreview
        {
            ProviderName = response.ProviderName,
            DataSetName = response.DataSetName,
            Fields = fields,
            Table = table
        };
    }

    public AccessDataSnapshot ReadData(string filePath, string dataSetName, int maximumRecords)
    {
        AccessBridgeResponse response = Execute(new AccessBridgeRequest
        {
            Operation = "ReadData",
            FilePath = filePath,
            DataSetName = dataSetName,
            MaximumRows = maximumRecords
        });
        IReadOnlyList<DataFieldDefinition> fields = MapFields(response.Fields);
        // Names are matched without regard to case, so two fields whose names differ only in case
        // make ToDictionary throw.
        Dictionary<string, DataFieldType> fieldTypes = fields.ToDictionary(
            field => field.Name,
            field => field.FieldType,
            StringComparer.OrdinalIgnoreCase);
        List<VariableDataRecordContext> records = [];
        foreach (AccessBridgeRow row in response.Rows)
        {
            Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < fields.Count; index++)
            {
                // Values are keyed by field name, not display name, and are read by position from
                // the row.
                values[fields[index].Name] = ToCanonical(row.Values[index])!;
            }

            // Records are numbered from zero in the order the bridge returned them.
            records.Add(new VariableDataRecordContext(records.Count, values, fieldTypes: fieldTypes));
        }

        return new AccessDataSnapshot
        {
            ProviderName = response.ProviderName,
            Fields = fields,
            Records = records
        };
    }

    public AccessEditableData ReadEditableData(
        string filePath,
        string? dataSetName,
        RegionalFormatSettings regionalFormatting,
        int maximumRecords)
    {
        // A null data set name is sent as an empty string.
        AccessBridgeResponse response = Execute(new AccessBridgeRequest
        {
            Operation = "ReadEditableData",
            FilePath = filePath,
            DataSetName = dataSetName ?? string.Empty,
            MaximumRows = maximumRecords
        });
        // Unlike the preview fields, editable fields keep the storage, provider, key and read-only
        // details that saving sends back with each edit.
        List<AccessEditableField> fields = response.Fields.Select(field => new AccessEditableField
        {
            Name = field.Name,
            DisplayName = field.DisplayName,
            FieldType = Enum.Parse<DataFieldType>(field.FieldType),
            StorageType = field.StorageType,
            ProviderType = field.ProviderType,
            ColumnSize = field.ColumnSize,
            IsNullable = field.IsNullable,
            IsLong = field.IsLong,
            Ordinal = field.Ordinal,
            IsPrimaryKey = field.IsPrimaryKey,
            IsAutoIncrement = field.IsAutoIncrement,
            IsReadOnly = field.IsReadOnly
        }).ToList();

        DataTable table = AccessDataEditorService.CreateEditableTable(fields);
        List<AccessEditableRow> rows = [];
        foreach (AccessBridgeRow bridgeRow in response.Rows)
        {
            DataRow row = table.NewRow();
            Dictionary<string, string?> originalValues = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> keyValues = new(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < fields.Count; index++)
            {
                AccessEditableField field = fields[index];
                // The canonical value is kept as the original with null preserved, while the grid
                // gets the display form built with the caller's regional settings.
                string? canonical = ToCanonical(bridgeRow.Values[index]);
                originalValues[field.Name] = canonical;
                if (field.IsPrimaryKey)
                {
                    keyValues[field.Name] = canonical!;
                }

                row[field.Name] = AccessDataEditorValueCodec.ToDisplayValue(canonical, field.FieldType, field.StorageType, regionalFormatting);
            }

            table.Rows.Add(row);
            // Rows are added to this list in the same order as to the table, so list index and
            // table row index match.
            rows.Add(new AccessEditableRow { OriginalValues = originalValues, KeyValues = keyValues });
        }

        // Accepting the loaded rows marks them unchanged, so only later grid edits show up as
        // modified rows.
        table.AcceptChanges();
        // The source write time arrives as UTC ticks and is rebuilt with a zero offset, matching
        // how SaveEdits turns the expected time back into UTC ticks.
        return new AccessEditableData
        {
            Table = table,
            Fields = fields,
            Rows = rows,
            SourceLastWriteUtc = new DateTimeOffset(response.SourceLastWriteUtcTicks, TimeSpan.Zero),
            IsEditable = response.IsEditable,
            ProviderName = response.ProviderName,
            DataSetName = response.DataSetName,
            DataSetKind = response.DataSetKind,
            EditabilityMessage = response.EditabilityMessage
        };
    }

    public AccessDataSaveResult SaveEdits(
        string filePath,
        string? dataSetName,
        IReadOnlyList<AccessRowEdit> edits,
        DateTimeOffset expectedSourceLastWriteUtc,
        RegionalFormatSettings regionalFormatting)
    {
        AccessBridgeRequest request = new()
        {
            Operation = "SaveEdits",
            FilePath = filePath,
            DataSetName = dataSetName ?? string.Empty,
            ExpectedSourceLastWriteUtcTicks = expectedSourceLastWriteUtc.UtcDateTime.Ticks
        };
        foreach (AccessRowEdit edit in edits)
        {
            AccessBridgeRowEdit rowEdit = new() { RowIndex = edit.RowIndex };
            foreach (AccessKeyValue key in edit.KeyValues)
            {
                // IsNull and Value travel separately, so a null key stays distinct from an empty
                // string.
                rowEdit.KeyValues.Add(new AccessBridgeNamedValue
                {
                    Name = key.Name,
                    FieldType = key.FieldType.ToString(),
                    StorageType = key.StorageType,
                    IsNull = key.CanonicalValue is null,
                    Value = key.CanonicalValue
                });
            }

            foreach (AccessCellEdit cell in edit.Cells)
            {
                // The grid text is turned into the canonical form here, as the direct path does
                // before binding, so the bridge only parses invariant values.
                AccessCanonicalValue newValue = AccessDataEditorValueCodec.ParseEditedValue(
                    cell.Value,
                    cell.FieldType,
                    cell.StorageType,
                    cell.IsNullable,
                    regionalFormatting,
                    cell.FieldName);
                // Each cell carries both its new value and its original canonical value, each with
                // its own null flag.
                rowEdit.Cells.Add(new AccessBridgeCellEdit
                {
                    FieldName = cell.FieldName,
                    FieldType = cell.FieldType.ToString(),
                    StorageType = cell.StorageType,
                    IsNullable = cell.IsNullable,
                    NewIsNull = newValue.IsNull,
                    NewValue = newValue.Value,
                    OriginalIsNull = cell.OriginalCanonicalValue is null,
                    OriginalValue = cell.OriginalCanonicalValue
                });
            }

            request.Edits.Add(rowEdit);
        }

        AccessBridgeResponse response = Execute(request);
        // The counts and the new source write time come straight from the bridge's response.
        return new AccessDataSaveResult(
            response.UpdatedRowCount,
            response.UpdatedCellCount,
            new DateTimeOffset(response.SourceLastWriteUtcTicks, TimeSpan.Zero));
    }

    /// <summary>
    /// Enum.Parse throws when the bridge sends a type name that is not a DataFieldType member.
    /// Every field mapped here is read-only; the editable path builds its own fields with full
    /// metadata.
    /// </summary>
    private static IReadOnlyList<DataFieldDefinition> MapFields(IEnumerable<AccessBridgeField> fields)
        => fields.Select(field => new DataFieldDefinition
        {
            Name = field.Name,
            DisplayName = field.DisplayName,
            FieldType = Enum.Parse<DataFieldType>(field.FieldType),
            Ordinal = field.Ordinal,
            IsNullable = field.IsNullable,
            IsReadOnly = true
        }).ToList();

    /// <summary>An element with no text arrives as null, so a non-null value falls back to "".</summary>
    private static string? ToCanonical(AccessBridgeValue value)
        => value.IsNull ? null : value.Value ?? string.Empty;

    private AccessBridgeResponse Execute(AccessBridgeRequest request)
    {
        // UseShellExecute must be false for standard input and output to be redirected. Standard
        // error is not redirected.
        ProcessStartInfo startInfo = new(_bridgePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // When no password is stored for the file, the variable is still set, to an empty string.
        startInfo.Environment["TALVIREN_ACCESS_PASSWORD"] = AccessSessionPasswordStore.Get(request.FilePath) ?? string.Empty;

        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The Access compatibility bridge could not be started.");
        // The request is written as UTF-8 without a byte-order mark. Entitize writes CR as a
        // character reference, so XML line-break normalisation cannot turn CR LF into LF.
        // Disposing both writers closes standard input, which tells the bridge the request has
        // ended.
        using (StreamWriter input = new(process.StandardInput.BaseStream, new UTF8Encoding(false)))
        using (XmlWriter writer = XmlWriter.Create(input, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize }))
        {
            RequestSerializer.Serialize(writer, request);
        }

        // The whole response is read before waiting, so a large result cannot block the bridge on
        // a full pipe.
        AccessBridgeResponse response = (AccessBridgeResponse?)ResponseSerializer.Deserialize(process.StandardOutput)
            ?? throw new InvalidOperationException("The Access compatibility bridge returned no response.");
        // The exit code is not examined; the response's Success flag alone decides the outcome.
        process.WaitForExit();
        if (!response.Success)
        {
            throw new InvalidOperationException(response.ErrorMessage);
        }

        return response;
    }
}
