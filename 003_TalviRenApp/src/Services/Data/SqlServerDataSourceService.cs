/*
 * Reads SQL Server tables and views for labels through Microsoft.Data.SqlClient: the databases a
 * login can open, the tables and views of one database, a preview and a full read. The source is
 * read-only. A table or view name from a document is first looked up in INFORMATION_SCHEMA with
 * parameters, and only a name found there is put into a SELECT, bracket-quoted. Values are turned
 * into text by the same rules as Excel cells, and field types come from the column types.
 */
using System.Data;
using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Each call opens its own connection from the profile through OpenConnection and disposes it
/// before returning, so the service keeps no state between calls. Listing databases connects to
/// master; the other three calls need the profile's Database. The two reads first resolve the
/// requested name through FindDataSet, then run a row-capped SELECT built from the catalog's own
/// spelling of the name. ReadFields takes the column list before any row is read, and each value
/// then goes through ConvertValue by column position.
/// </summary>
public interface ISqlServerDataSourceService
{
    IReadOnlyList<string> GetDatabases(SqlServerConnectionProfile profile);

    IReadOnlyList<SqlServerDataSetInfo> GetDataSets(SqlServerConnectionProfile profile);

    SqlServerDataPreview ReadPreview(SqlServerConnectionProfile profile, string qualifiedName, int maxRows);

    SqlServerDataSnapshot ReadData(SqlServerConnectionProfile profile, string dataSetName, int maximumRecords);
}

public sealed class SqlServerDataSourceService : ISqlServerDataSourceService
{
    /// <summary>
    /// User databases only (the four system databases have ids 1 to 4), online and open to this
    /// login.
    /// </summary>
    public IReadOnlyList<string> GetDatabases(SqlServerConnectionProfile profile)
    {
        // Connecting to master rather than the profile's database lets the list be filled before a
        // database is chosen, so RequireDatabase is not called here.
        using var connection = OpenConnection(profile, "master");
        using var command = new SqlCommand(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name",
            connection);
        // The using declarations dispose in reverse order: reader, then command, then connection.
        using var reader = command.ExecuteReader();
        var databases = new List<string>();
        while (reader.Read())
        {
            databases.Add(reader.GetString(0));
        }

        return databases;
    }

    public IReadOnlyList<SqlServerDataSetInfo> GetDataSets(SqlServerConnectionProfile profile)
    {
        using var connection = OpenConnection(profile, RequireDatabase(profile));
        using var command = new SqlCommand(
            "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME",
            connection);
        using var reader = command.ExecuteReader();
        var dataSets = new List<SqlServerDataSetInfo>();
        while (reader.Read())
        {
            // INFORMATION_SCHEMA reports TABLE_TYPE as "BASE TABLE" or "VIEW", so any type other
            // than VIEW is shown as Table.
            var kind = string.Equals(reader.GetString(2), "VIEW", StringComparison.OrdinalIgnoreCase) ? "View" : "Table";
            dataSets.Add(new SqlServerDataSetInfo(reader.GetString(0), reader.GetString(1), kind));
        }

        return dataSets;
    }

    public SqlServerDataPreview ReadPreview(SqlServerConnectionProfile profile, string qualifiedName, int maxRows)
    {
        // A request for 0 rows reads 1 row, and a request for 20000 reads 5000.
        maxRows = Math.Clamp(maxRows, 1, 5000);
        using var connection = OpenConnection(profile, RequireDatabase(profile));
        // The SELECT embeds the name that SQL Server returned here, not the caller's text, so a
        // name that is not in the catalog never reaches the query.
        var dataSet = FindDataSet(connection, qualifiedName);
        using var command = CreateSelectCommand(connection, dataSet, maxRows);
        using var reader = command.ExecuteReader();
        // Duplicate column names are renamed, so the loop below reads values by position rather
        // than by name.
        var fields = ReadFields(reader);

        var table = new DataTable("SqlServerPreview");
        foreach (var field in fields)
        {
            // Every preview column is typed as string, whatever its FieldType, because
            // ConvertValue always yields text.
            table.Columns.Add(field.Name, typeof(string));
        }

        while (reader.Read())
        {
            var row = table.NewRow();
            for (var index = 0; index < fields.Count; index++)
            {
                row[index] = ConvertValue(reader.GetValue(index));
            }

            table.Rows.Add(row);
        }

        // PreviewRowCount is the number of rows actually read, which may be fewer than maxRows.
        return new SqlServerDataPreview
        {
            Table = table,
            Fields = fields,
            PreviewRowCount = table.Rows.Count
        };
    }

    /// <summary>
    /// Asks for one row more than the cap, so a larger table is refused instead of cut short.
    /// </summary>
    public SqlServerDataSnapshot ReadData(SqlServerConnectionProfile profile, string dataSetName, int maximumRecords)
    {
        // The clamp keeps maximumRecords + 1 below int.MaxValue.
        maximumRecords = Math.Clamp(maximumRecords, 1, 1_000_000);
        using var connection = OpenConnection(profile, RequireDatabase(profile));
        var dataSet = FindDataSet(connection, dataSetName);
        // With a cap of 1000, the query asks for TOP 1001; only a 1001st row can arrive when the
        // source holds more than the cap.
        using var command = CreateSelectCommand(connection, dataSet, maximumRecords + 1);
        using var reader = command.ExecuteReader();
        var fields = ReadFields(reader);
        // Types are looked up without regard to case, like the value dictionaries built below.
        var fieldTypes = fields.ToDictionary(field => field.Name, field => field.FieldType, StringComparer.OrdinalIgnoreCase);

        var records = new List<VariableDataRecordContext>();
        while (reader.Read())
        {
            // With a cap of 1000, the check fires while the 1001st row is being read, before that
            // row is added, so a partial snapshot is never returned.
            if (records.Count == maximumRecords)
            {
                throw new InvalidDataException(
                    $"The table or view {dataSet.DisplayText} contains more than {maximumRecords:N0} rows. " +
                    $"TalviRen currently loads at most {maximumRecords:N0} rows into one runtime data session.");
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < fields.Count; index++)
            {
                values[fields[index].Name] = ConvertValue(reader.GetValue(index));
            }

            // records.Count is read before Add, so record indexes are zero-based and follow the
            // reader's row order.
            records.Add(new VariableDataRecordContext(records.Count, values, null, fieldTypes));
        }

        return new SqlServerDataSnapshot
        {
            Fields = fields,
            Records = records
        };
    }

    /// <summary>
    /// Returns an open connection, which the caller owns and must dispose.
    /// </summary>
    private static SqlConnection OpenConnection(SqlServerConnectionProfile profile, string database)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(profile.Server))
        {
            throw new InvalidOperationException("Enter the SQL Server name or instance.");
        }

        // Encrypt false maps to Optional, which means encryption is not required, rather than
        // turned off. ApplicationIntent.ReadOnly declares read-only work, and ConnectTimeout is in
        // seconds.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = profile.Server.Trim(),
            InitialCatalog = database,
            Encrypt = profile.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = profile.TrustServerCertificate,
            ApplicationName = "TalviRen",
            ApplicationIntent = ApplicationIntent.ReadOnly,
            ConnectTimeout = 15
        };

        // UserName and Password are sent only in SqlServer mode; Windows mode uses the signed-in
        // user's identity and ignores any stored login.
        if (profile.AuthenticationMode == SqlServerAuthenticationMode.SqlServer)
        {
            builder.IntegratedSecurity = false;
            builder.UserID = profile.UserName;
            builder.Password = profile.Password;
        }
        else
        {
            builder.IntegratedSecurity = true;
        }

        var connection = new SqlConnection(builder.ConnectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            // The caller never receives a connection that failed to open, so it is disposed here
            // before the exception is rethrown.
            connection.Dispose();
            throw;
        }
    }

    private static string RequireDatabase(SqlServerConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(profile.Database))
        {
            throw new InvalidOperationException("Choose or enter a SQL Server database.");
        }

        return profile.Database.Trim();
    }

    /// <summary>
    /// Accepts "[schema].[name]" (with "]]" for a bracket inside a name) or plain "schema.name",
    /// and returns the table or view only when INFORMATION_SCHEMA lists it.
    /// </summary>
    private static SqlServerDataSetInfo FindDataSet(SqlConnection connection, string qualifiedName)
    {
        var parts = SplitQualifiedName(qualifiedName);
        // "Customers" resolves to dbo.Customers. A three-part name such as db.dbo.Customers is
        // refused, so a read cannot reach another database.
        var (schema, name) = parts.Count switch
        {
            1 => ("dbo", parts[0]),
            2 => (parts[0], parts[1]),
            _ => throw new InvalidOperationException($"'{qualifiedName}' is not a valid SQL Server table or view name.")
        };

        using var command = new SqlCommand(
            "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @name",
            connection);
        // Length 128 matches sysname. Both values are sent as parameters, never concatenated into
        // the query.
        command.Parameters.Add("@schema", SqlDbType.NVarChar, 128).Value = schema;
        command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = name;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException(
                $"The table or view {qualifiedName} was not found in database '{connection.Database}'.");
        }

        var kind = string.Equals(reader.GetString(2), "VIEW", StringComparison.OrdinalIgnoreCase) ? "View" : "Table";
        // The returned schema and name come from the catalog, so QualifiedName is built from SQL
        // Server's own spelling and not from the caller's text.
        return new SqlServerDataSetInfo(reader.GetString(0), reader.GetString(1), kind);
    }

    private static List<string> SplitQualifiedName(string qualifiedName)
    {
        var parts = new List<string>();
        // A null name becomes empty text, which produces no parts and is refused below.
        var text = qualifiedName?.Trim() ?? string.Empty;
        var index = 0;
        while (index < text.Length)
        {
            var builder = new StringBuilder();
            // A bracketed part may hold dots and doubled brackets: "[a.b]]c].[d]" gives the parts
            // "a.b]c" and "d".
            if (text[index] == '[')
            {
                index++;
                while (true)
                {
                    if (index >= text.Length)
                    {
                        throw new InvalidOperationException($"'{qualifiedName}' is not a valid SQL Server table or view name.");
                    }

                    if (text[index] == ']')
                    {
                        // "]]" stands for one literal "]". A single "]" closes the part.
                        if (index + 1 < text.Length && text[index + 1] == ']')
                        {
                            builder.Append(']');
                            index += 2;
                            continue;
                        }

                        index++;
                        break;
                    }

                    builder.Append(text[index]);
                    index++;
                }
            }
            else
            {
                // A plain part runs up to the next dot, so "dbo.My.Table" splits into three parts
                // and FindDataSet refuses it.
                while (index < text.Length && text[index] != '.')
                {
                    builder.Append(text[index]);
                    index++;
                }
            }

            // Trimming also removes spaces inside brackets, so "[ x ]" becomes "x".
            parts.Add(builder.ToString().Trim());
            // After a closing bracket only a dot or the end may follow; "[a]b" is refused.
            if (index < text.Length && text[index] != '.')
            {
                throw new InvalidOperationException($"'{qualifiedName}' is not a valid SQL Server table or view name.");
            }

            index++;
        }

        // Empty parts, as in "a..b" or ".x", end up here.
        if (parts.Count == 0 || parts.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidOperationException($"'{qualifiedName}' is not a valid SQL Server table or view name.");
        }

        return parts;
    }

    private static SqlCommand CreateSelectCommand(SqlConnection connection, SqlServerDataSetInfo dataSet, int rowLimit)
    {
        // Only the catalog-checked name is interpolated, with every "]" doubled by QualifiedName.
        // The row cap is a parameter, and TOP needs the parentheses around a variable.
        var command = new SqlCommand($"SELECT TOP (@rowLimit) * FROM {dataSet.QualifiedName}", connection);
        command.Parameters.Add("@rowLimit", SqlDbType.Int).Value = rowLimit;
        return command;
    }

    /// <summary>
    /// Column names are made unique as Access field names are: without regard to case ("_2",
    /// "_3"), and an unnamed column becomes FieldN (one-based).
    /// </summary>
    private static List<DataFieldDefinition> ReadFields(SqlDataReader reader)
    {
        // A column with an unknown AllowDBNull, or with no schema entry at all, counts as
        // nullable.
        var schema = reader.GetColumnSchema();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fields = new List<DataFieldDefinition>();
        for (var index = 0; index < reader.FieldCount; index++)
        {
            // The Access helper is shared so that both sources name fields the same way, and it
            // updates seen with each name it hands out.
            var name = AccessDataSourceService.CreateUniqueFieldName(reader.GetName(index), index, seen);
            fields.Add(new DataFieldDefinition
            {
                Name = name,
                DisplayName = name,
                FieldType = MapFieldType(reader.GetFieldType(index)),
                Ordinal = index,
                IsNullable = index < schema.Count ? schema[index].AllowDBNull ?? true : true,
                IsReadOnly = true
            });
        }

        return fields;
    }

    private static DataFieldType MapFieldType(Type type)
    {
        // A Guid, a byte array or a TimeSpan has TypeCode.Object and becomes Text. DateTimeOffset
        // also has TypeCode.Object, which is why it needs its own case.
        return Type.GetTypeCode(type) switch
        {
            TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32
                or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => DataFieldType.Integer,
            TypeCode.Single or TypeCode.Double or TypeCode.Decimal => DataFieldType.Decimal,
            TypeCode.Boolean => DataFieldType.Boolean,
            TypeCode.DateTime => DataFieldType.DateTime,
            _ when type == typeof(DateTimeOffset) => DataFieldType.DateTime,
            _ => DataFieldType.Text
        };
    }

    private static string ConvertValue(object? value)
    {
        // A DateTimeOffset keeps its offset, written as a suffix such as "+02:00". Every other
        // value goes through the Excel rules, and a null result becomes empty text.
        return value is DateTimeOffset dateTimeOffset
            ? dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)
            : EncryptedExcelDataReaderService.ConvertCellValue(value)?.DisplayValue ?? string.Empty;
    }
}
