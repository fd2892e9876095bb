/*
 * Reads Microsoft Access databases for label variable data: it lists tables and saved queries,
 * returns a capped preview as a string DataTable, and loads full record sets as per-row value
 * dictionaries. Each public call validates the path, then opens a direct 64-bit OLE DB connection
 * by trying the ACE providers in order, adding any stored session password. Only when every
 * provider reports itself unregistered does the call switch to the 32-bit bridge client; any other
 * open failure reaches the caller directly. Data set names are checked against the schema listing
 * before they are bracket-quoted into SQL, and columns get unique names so that field lookups stay
 * one-to-one.
 */
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Holds no state apart from the bridge client; every call opens and disposes its own connection,
/// so calls share nothing.
/// </summary>
public sealed class AccessDataSourceService : IAccessDataSourceService
{
    private readonly AccessBridgeClient _bridgeClient;

    public AccessDataSourceService()
        : this(new AccessBridgeClient())
    {
    }

    /// <summary>
    /// Lets code in the same assembly pass in the bridge client; null is rejected here rather than
    /// failing later inside a fallback.
    /// </summary>
    internal AccessDataSourceService(AccessBridgeClient bridgeClient)
    {
        _bridgeClient = bridgeClient ?? throw new ArgumentNullException(nameof(bridgeClient));
    }

    /// <summary>
    /// The provider name is discarded because the returned list carries only names and kinds.
    /// </summary>
    public IReadOnlyList<AccessDataSetInfo> GetDataSets(string filePath)
    {
        ValidateFilePath(filePath);
        try
        {
            using var directConnection = OpenDirectConnection(filePath, out _);
            return ReadDataSets(directConnection);
        }
        catch (AccessDirectProviderUnavailableException exception)
        {
            // Only AccessDirectProviderUnavailableException leads here, so a provider that is
            // registered but fails, for example on a wrong password, throws straight to the caller
            // without any bridge attempt.
            return ExecuteBridgeFallback(
                () => _bridgeClient.GetDataSets(filePath),
                exception);
        }
    }

    /// <summary>
    /// At most maximumPreviewRows rows are read, because SELECT TOP limits the query itself rather
    /// than BuildPreviewTable counting rows.
    /// </summary>
    public AccessDataPreview ReadPreview(
        string filePath,
        string dataSetName,
        int maximumPreviewRows = 200)
    {
        ValidateFilePath(filePath);
        if (maximumPreviewRows <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPreviewRows));
        }

        try
        {
            using var directConnection = OpenDirectConnection(filePath, out var providerName);
            // The name must match one of the listed tables or queries before it is quoted into the
            // SQL text, so an unknown name fails with a readable message instead of a provider
            // error.
            EnsureDataSetExists(directConnection, dataSetName);

            // Invariant culture keeps the row count as plain digits; with the default 200 and a
            // set named Customers the text is SELECT TOP 200 * FROM [Customers].
            var commandText = "SELECT TOP " +
                maximumPreviewRows.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " * FROM " + QuoteIdentifier(dataSetName);

            using var command = new OleDbCommand(commandText, directConnection);
            using var reader = command.ExecuteReader()
                ?? throw new InvalidOperationException("The Access data source did not return a result set.");

            // Fields are built from the reader's schema before any row is read, and their order
            // matches the reader ordinals that BuildPreviewTable fills by index.
            var fields = BuildFields(reader);
            var table = BuildPreviewTable(reader, fields);
            return new AccessDataPreview
            {
                ProviderName = providerName,
                DataSetName = dataSetName,
                Fields = fields,
                Table = table
            };
        }
        catch (AccessDirectProviderUnavailableException exception)
        {
            return ExecuteBridgeFallback(
                () => _bridgeClient.ReadPreview(
                    filePath,
                    dataSetName,
                    maximumPreviewRows),
                exception);
        }
    }

    /// <summary>
    /// No TOP clause is used here, so the cap is enforced while reading; each row becomes a
    /// VariableDataRecordContext with a zero-based row index.
    /// </summary>
    public AccessDataSnapshot ReadData(
        string filePath,
        string dataSetName,
        int maximumRecords = 100_000)
    {
        ValidateFilePath(filePath);
        if (maximumRecords <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumRecords));
        }

        try
        {
            using var directConnection = OpenDirectConnection(filePath, out var providerName);
            EnsureDataSetExists(directConnection, dataSetName);

            using var command = new OleDbCommand(
                "SELECT * FROM " + QuoteIdentifier(dataSetName),
                directConnection);

            using var reader = command.ExecuteReader()
                ?? throw new InvalidOperationException("The Access data source did not return a result set.");

            var fields = BuildFields(reader);
            // The keys are the de-duplicated field names, so ToDictionary cannot hit a duplicate
            // key even when the source has columns whose names differ only in case.
            var fieldTypes = fields.ToDictionary(
                field => field.Name,
                field => field.FieldType,
                StringComparer.OrdinalIgnoreCase);

            var records = new List<VariableDataRecordContext>();
            var rowIndex = 0;

            while (reader.Read())
            {
                // The check runs after Read succeeds, so a set of exactly maximumRecords rows
                // loads, while one more row throws and discards everything read; with the default
                // 100,000, row 100,001 raises the error.
                if (rowIndex >= maximumRecords)
                {
                    throw new InvalidOperationException(
                        $"The Access data source contains more than {maximumRecords:N0} records. " +
                        "Reduce the table/query size before connecting it to this label.");
                }

                var values = ReadCurrentRecord(reader, fields);
                records.Add(new VariableDataRecordContext(
                    rowIndex,
                    values,
                    variables: null,
                    fieldTypes: fieldTypes));
                rowIndex++;
            }

            return new AccessDataSnapshot
            {
                ProviderName = providerName,
                Fields = fields,
                Records = records
            };
        }
        catch (AccessDirectProviderUnavailableException exception)
        {
            // The bridge receives the same name and record cap as the direct path.
            return ExecuteBridgeFallback(
                () => _bridgeClient.ReadData(
                    filePath,
                    dataSetName,
                    maximumRecords),
                exception);
        }
    }

    /// <summary>
    /// Tries each ProviderCandidates entry in order and returns the first connection that opens,
    /// along with that provider's name; every failure is recorded as "provider: message" and its
    /// connection is disposed before the next attempt.
    /// </summary>
    private static OleDbConnection OpenDirectConnection(string filePath, out string providerName)
    {
        var attemptedProviders = new List<string>();
        var notRegisteredCount = 0;

        foreach (var provider in ProviderCandidates)
        {
            var connection = new OleDbConnection(BuildConnectionString(provider, filePath));
            try
            {
                connection.Open();
                providerName = provider;
                return connection;
            }
            catch (Exception exception)
                when (exception is OleDbException or InvalidOperationException)
            {
                attemptedProviders.Add($"{provider}: {exception.Message}");
                // Separates a provider that is missing from one that loaded but could not open the
                // file.
                if (IsProviderNotRegistered(exception))
                {
                    notRegisteredCount++;
                }

                connection.Dispose();
            }
        }

        providerName = string.Empty;
        // The bridge-triggering exception is thrown only when every candidate is unregistered. If
        // 16.0 is unregistered but 12.0 loads and rejects the password, the count is 1 of 2, so
        // the ordinary open-failure message is thrown instead.
        if (notRegisteredCount == ProviderCandidates.Length)
        {
            throw new AccessDirectProviderUnavailableException(string.Join("\n", attemptedProviders));
        }

        throw new InvalidOperationException(
            BuildOpenFailureMessage(
                "TalviRen found a 64-bit Microsoft ACE OLE DB provider, but the Access database could not be opened.",
                attemptedProviders));
    }

    /// <summary>
    /// Runs the bridge call, and if it throws anything, combines the direct provider details with
    /// the bridge's message into one InvalidOperationException that keeps the bridge exception as
    /// its inner exception.
    /// </summary>
    private static T ExecuteBridgeFallback<T>(
        Func<T> bridgeAction,
        AccessDirectProviderUnavailableException directException)
    {
        try
        {
            return bridgeAction();
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                "TalviRen could not open the Microsoft Access database. No compatible 64-bit ACE provider is registered for the main application, and the 32-bit Access compatibility bridge also could not complete the request." +
                "\n\n" +
                "64-bit direct provider check:" + "\n" +
                directException.ProviderDetails +
                "\n\n" +
                "32-bit compatibility bridge:" + "\n" +
                exception.Message,
                exception);
        }
    }

    /// <summary>
    /// This type derives from InvalidOperationException, and the public methods catch it by its
    /// exact type; that is how a missing provider is told apart from other open failures.
    /// </summary>
    private sealed class AccessDirectProviderUnavailableException : InvalidOperationException
    {
        public AccessDirectProviderUnavailableException(string providerDetails)
            : base("No compatible 64-bit Microsoft ACE OLE DB provider is registered.")
        {
            ProviderDetails = providerDetails;
        }

        public string ProviderDetails { get; }
    }

    /// <summary>
    /// Walks the exception and its inner exceptions; a match on the HResult or on any of the
    /// case-insensitive message phrases counts as unregistered.
    /// </summary>
    private static bool IsProviderNotRegistered(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current.HResult == unchecked((int)0x80040154) ||
                current.Message.Contains("provider is not registered", StringComparison.OrdinalIgnoreCase) ||
                current.Message.Contains("not registered on the local machine", StringComparison.OrdinalIgnoreCase) ||
                current.Message.Contains("class not registered", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Setting PersistSecurityInfo to false asks the provider not to return the password in the
    /// connection string once the connection is open.
    /// </summary>
    private static string BuildConnectionString(string provider, string filePath)
    {
        var builder = new OleDbConnectionStringBuilder
        {
            Provider = provider,
            DataSource = filePath,
            PersistSecurityInfo = false
        };

        // The password is looked up by file path and added only when the store returns a non-empty
        // value, so unprotected databases get no password property.
        var sessionPassword = AccessSessionPasswordStore.Get(filePath);
        if (!string.IsNullOrEmpty(sessionPassword))
        {
            builder["Jet OLEDB:Database Password"] = sessionPassword;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// The password hint is added only when some provider failure message contains "password"; the
    /// per-provider details are always appended after it.
    /// </summary>
    private static string BuildOpenFailureMessage(
        string heading,
        IReadOnlyCollection<string> failures)
    {
        var details = string.Join("\n", failures);
        var passwordRequired = failures.Any(failure =>
            failure.Contains("password", StringComparison.OrdinalIgnoreCase));

        return heading +
            (passwordRequired
                ? "\n\n" +
                  "The database appears to require a password, or the supplied password is not valid. " +
                  "Use the Password field in Connect Access Data and retry. TalviRen never stores " +
                  "Access passwords inside .slabel documents. Use Connect Access Data to enter or update the password."
                : string.Empty) +
            "\n\n" +
            details;
    }

    private static IReadOnlyList<AccessDataSetInfo> ReadDataSets(OleDbConnection connection)
    {
        var schemaTable = connection.GetSchema("Tables");
        var dataSets = new List<AccessDataSetInfo>();

        foreach (DataRow row in schemaTable.Rows)
        {
            var name = Convert.ToString(row["TABLE_NAME"], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            var tableType = Convert.ToString(row["TABLE_TYPE"], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            // Skips entries with blank names, names starting with MSys or ~, and types other than
            // TABLE, VIEW, LINK or LINK TABLE.
            if (string.IsNullOrWhiteSpace(name) || IsSystemObject(name) || !IsSupportedTableType(tableType))
            {
                continue;
            }

            dataSets.Add(new AccessDataSetInfo
            {
                Name = name,
                Kind = GetDataSetKind(tableType)
            });
        }

        // Keeps the first entry for each name, ignoring case. It then sorts by kind text, which
        // puts Linked table before Query before Table, and then by name in the current culture.
        return dataSets
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.Kind, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Re-reads the full schema list on each call, so the check applies the same filters as
    /// GetDataSets and reports a system table as not found.
    /// </summary>
    private static void EnsureDataSetExists(OleDbConnection connection, string dataSetName)
    {
        if (string.IsNullOrWhiteSpace(dataSetName))
        {
            throw new InvalidOperationException("Choose an Access table or saved query.");
        }

        var exists = ReadDataSets(connection)
            .Any(item => string.Equals(item.Name, dataSetName, StringComparison.OrdinalIgnoreCase));

        if (!exists)
        {
            throw new InvalidOperationException(
                $"The Access table or query '{dataSetName}' could not be found. It may have been renamed or removed.");
        }
    }

    /// <summary>
    /// Builds one read-only field per reader column in ordinal order. A column whose CLR type
    /// cannot be read becomes DataFieldType.Unknown instead of throwing, and nullability defaults
    /// to true when the schema table lacks AllowDBNull.
    /// </summary>
    private static IReadOnlyList<DataFieldDefinition> BuildFields(OleDbDataReader reader)
    {
        var schemaTable = reader.GetSchemaTable();
        var fields = new List<DataFieldDefinition>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            var rawName = reader.GetName(ordinal);
            var name = CreateUniqueFieldName(rawName, ordinal, usedNames);
            Type? providerType = null;
            try
            {
                providerType = reader.GetFieldType(ordinal);
            }
            catch
            {
            }

            var fieldType = MapFieldType(providerType);
            var isNullable = ReadSchemaBoolean(schemaTable, ordinal, "AllowDBNull", true);

            fields.Add(new DataFieldDefinition
            {
                Name = name,
                DisplayName = name,
                FieldType = fieldType,
                Ordinal = ordinal,
                IsNullable = isNullable,
                IsReadOnly = true
            });
        }

        return fields;
    }

    /// <summary>
    /// Every column is a string column named by DisplayName and filled by index, and the reader is
    /// consumed to the end; null cells are stored as empty strings.
    /// </summary>
    private static DataTable BuildPreviewTable(OleDbDataReader reader, IReadOnlyList<DataFieldDefinition> fields)
    {
        var table = new DataTable();
        foreach (var field in fields)
        {
            table.Columns.Add(field.DisplayName, typeof(string));
        }

        while (reader.Read())
        {
            var row = table.NewRow();
            for (var index = 0; index < fields.Count; index++)
            {
                row[index] = ConvertReaderValue(reader, index, fields[index].FieldType) ?? string.Empty;
            }

            table.Rows.Add(row);
        }

        return table;
    }

    private static Dictionary<string, string?> ReadCurrentRecord(OleDbDataReader reader, IReadOnlyList<DataFieldDefinition> fields)
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            values[field.Name] = ConvertReaderValue(reader, index, field.FieldType);
        }

        return values;
    }

    /// <summary>
    /// DBNull gives null and binary data gives an empty string. Dates use the round-trip "O"
    /// format, booleans become True or False, and everything else uses invariant culture, so 1234.5
    /// stays "1234.5" whatever the user's locale.
    /// </summary>
    private static string? ConvertReaderValue(OleDbDataReader reader, int ordinal, DataFieldType fieldType)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        var value = reader.GetValue(ordinal);
        if (value is byte[])
        {
            return string.Empty;
        }

        return fieldType switch
        {
            DataFieldType.DateTime when value is DateTime dateTime =>
                dateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            DataFieldType.Boolean when value is bool boolean =>
                boolean ? bool.TrueString : bool.FalseString,
            DataFieldType.Integer or DataFieldType.Decimal =>
                Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Unwraps Nullable&lt;T&gt; first, then maps booleans, dates, all integral widths and floating
    /// or decimal types; anything else, such as string or Guid, becomes Text.
    /// </summary>
    private static DataFieldType MapFieldType(Type? fieldType)
    {
        if (fieldType is null)
        {
            return DataFieldType.Unknown;
        }

        var underlyingType = Nullable.GetUnderlyingType(fieldType) ?? fieldType;

        if (underlyingType == typeof(bool))
        {
            return DataFieldType.Boolean;
        }

        if (underlyingType == typeof(DateTime) || underlyingType == typeof(DateTimeOffset))
        {
            return DataFieldType.DateTime;
        }

        if (underlyingType == typeof(byte) ||
            underlyingType == typeof(sbyte) ||
            underlyingType == typeof(short) ||
            underlyingType == typeof(ushort) ||
            underlyingType == typeof(int) ||
            underlyingType == typeof(uint) ||
            underlyingType == typeof(long) ||
            underlyingType == typeof(ulong))
        {
            return DataFieldType.Integer;
        }

        if (underlyingType == typeof(decimal) ||
            underlyingType == typeof(double) ||
            underlyingType == typeof(float))
        {
            return DataFieldType.Decimal;
        }

        return DataFieldType.Text;
    }

    /// <summary>
    /// Returns the default when the schema table, the row for that ordinal or the named column is
    /// missing, or when the cell is not a bool, such as DBNull.
    /// </summary>
    private static bool ReadSchemaBoolean(
        DataTable? schemaTable,
        int ordinal,
        string columnName,
        bool defaultValue)
    {
        if (schemaTable is null ||
            ordinal < 0 ||
            ordinal >= schemaTable.Rows.Count ||
            !schemaTable.Columns.Contains(columnName))
        {
            return defaultValue;
        }

        return schemaTable.Rows[ordinal][columnName] is bool value
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Trims the name, or uses a one-based FieldN for a blank one, then appends _2, _3 and so on
    /// until the case-insensitive set accepts it; columns Name, name and a blank third column
    /// become Name, name_2 and Field3.
    /// </summary>
    internal static string CreateUniqueFieldName(string rawName, int ordinal, ISet<string> usedNames)
    {
        var baseName = string.IsNullOrWhiteSpace(rawName) ? $"Field{ordinal + 1}" : rawName.Trim();
        var candidate = baseName;
        var suffix = 2;

        while (!usedNames.Add(candidate))
        {
            candidate = $"{baseName}_{suffix}";
            suffix++;
        }

        return candidate;
    }

    private static bool IsSupportedTableType(string tableType)
        => tableType.Equals("TABLE", StringComparison.OrdinalIgnoreCase) ||
           tableType.Equals("VIEW", StringComparison.OrdinalIgnoreCase) ||
           tableType.Equals("LINK", StringComparison.OrdinalIgnoreCase) ||
           tableType.Equals("LINK TABLE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// VIEW maps to Query, anything starting with LINK maps to Linked table, and all other types
    /// map to Table.
    /// </summary>
    private static string GetDataSetKind(string tableType)
    {
        if (tableType.Equals("VIEW", StringComparison.OrdinalIgnoreCase))
        {
            return "Query";
        }

        if (tableType.StartsWith("LINK", StringComparison.OrdinalIgnoreCase))
        {
            return "Linked table";
        }

        return "Table";
    }

    private static bool IsSystemObject(string name)
        => name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase) ||
           name.StartsWith("~", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Wraps the name in square brackets and doubles any closing bracket inside it, so A]B becomes
    /// [A]]B].
    /// </summary>
    private static string QuoteIdentifier(string identifier)
        => "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// Resolves relative paths against the current directory and checks that the file exists before
    /// checking the extension, so a missing .xlsx path is reported as not found rather than
    /// unsupported.
    /// </summary>
    private static void ValidateFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Choose a Microsoft Access database file.", nameof(filePath));
        }

        var fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The Microsoft Access database file could not be found.", fullPath);
        }

        var extension = Path.GetExtension(fullPath);
        if (!extension.Equals(".accdb", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".mdb", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("D7.3 supports Microsoft Access .accdb and .mdb files.");
        }
    }

    /// <summary>
    /// The order sets preference, with 16.0 tried before 12.0; the array length is the count that
    /// decides whether the bridge is used.
    /// </summary>
    private static readonly string[] ProviderCandidates =
    [
        "Microsoft.ACE.OLEDB.16.0",
        "Microsoft.ACE.OLEDB.12.0"
    ];
}
