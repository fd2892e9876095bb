/*
 * Opens a Microsoft Access table or saved query through ACE OLE DB and turns its rows into an
 * all-text DataTable, while recording each row's canonical original and key values. It later
 * writes edited cells back with one parameterised UPDATE per row, inside a single transaction.
 * Reads and saves first try each 64-bit provider in turn. Only when every candidate reports it is
 * not registered does the call go to the bridge client instead. Saving needs the file's last-write
 * timestamp from the read to still match, and each UPDATE must hit exactly one row, or everything
 * is rolled back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Holds no per-file state; every read or save opens and disposes its own connection, so calls for
/// different files don't interact.
/// </summary>
public sealed class AccessDataEditorService : IAccessDataEditorService
{
    /// <summary>
    /// Tried in array order and the first provider that opens wins, so 16.0 is preferred over 12.0
    /// whenever both are installed.
    /// </summary>
    private static readonly string[] ProviderCandidates =
    [
        "Microsoft.ACE.OLEDB.16.0",
        "Microsoft.ACE.OLEDB.12.0"
    ];

    /// <summary>
    /// Used only when OpenDirectConnection reports that every candidate provider is unregistered;
    /// any other direct failure never reaches it.
    /// </summary>
    private readonly AccessBridgeClient _bridgeClient;

    public AccessDataEditorService()
        : this(new AccessBridgeClient())
    {
    }

    /// <summary>
    /// Lets a caller supply its own bridge client; a null argument is rejected at once.
    /// </summary>
    internal AccessDataEditorService(AccessBridgeClient bridgeClient)
    {
        _bridgeClient = bridgeClient ?? throw new ArgumentNullException(nameof(bridgeClient));
    }

    public AccessEditableData ReadEditableData(
        string filePath,
        string? dataSetName,
        RegionalFormatSettings regionalFormatting,
        int maximumRecords = 100_000)
    {
        ValidateFilePath(filePath);
        ArgumentNullException.ThrowIfNull(regionalFormatting);
        // Zero or negative limits are rejected before any file or provider work starts.
        if (maximumRecords <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumRecords));
        }

        string provider = string.Empty;
        try
        {
            AccessEditableData loaded;
            // The connection is disposed before the timestamp is read, so the file is closed when
            // its last-write time is sampled.
            using (OleDbConnection connection = OpenDirectConnection(filePath, out provider))
            {
                loaded = ReadEditableDataDirect(connection, provider, filePath, dataSetName, regionalFormatting, maximumRecords);
            }

            // Only the direct path stamps the timestamp here; a bridge result is returned as the
            // bridge built it. SaveEdits later compares this value to the file's current time.
            loaded.SourceLastWriteUtc = GetLastWriteUtc(filePath);
            return loaded;
        }
        catch (AccessDirectProviderUnavailableException directException)
        {
            // Only the provider-unavailable exception triggers the fallback. A wrong password or a
            // missing table on a registered provider surfaces directly and is not retried through
            // the bridge.
            try
            {
                return _bridgeClient.ReadEditableData(filePath, dataSetName, regionalFormatting, maximumRecords);
            }
            catch (Exception bridgeException)
            {
                // The combined message carries both the direct provider details and the bridge
                // error.
                throw BuildBridgeFailure(directException, bridgeException, "open the Access table for editing");
            }
        }
    }

    public AccessDataSaveResult SaveEdits(
        string filePath,
        string? dataSetName,
        IReadOnlyList<AccessRowEdit> edits,
        DateTimeOffset expectedSourceLastWriteUtc,
        RegionalFormatSettings regionalFormatting)
    {
        ValidateFilePath(filePath);
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(regionalFormatting);

        // An empty edit list returns zero rows and cells plus the current timestamp, without
        // opening a connection or checking the expected timestamp.
        if (edits.Count == 0)
        {
            return new AccessDataSaveResult(0, 0, GetLastWriteUtc(filePath));
        }

        try
        {
            // The direct save checks the timestamp itself, so it is compared on both the direct
            // and the bridge path only if the bridge does the same.
            return SaveEditsDirect(filePath, dataSetName, edits, expectedSourceLastWriteUtc, regionalFormatting);
        }
        catch (AccessDirectProviderUnavailableException directException)
        {
            try
            {
                return _bridgeClient.SaveEdits(filePath, dataSetName, edits, expectedSourceLastWriteUtc, regionalFormatting);
            }
            catch (Exception bridgeException)
            {
                throw BuildBridgeFailure(directException, bridgeException, "save the Access data changes");
            }
        }
    }

    private static AccessEditableData ReadEditableDataDirect(
        OleDbConnection connection,
        string providerName,
        string filePath,
        string? dataSetName,
        RegionalFormatSettings regionalFormatting,
        int maximumRecords)
    {
        // FindDataSet throws for a blank or unknown name, so dataSetName is non-null from here on,
        // which is what the null-forgiving uses below rely on.
        AccessDataSetInfo dataSetInfo = FindDataSet(connection, dataSetName);
        // GetDataSetKind yields "Table" for anything that is not a VIEW or a LINK type, so only
        // those catalog entries can become editable.
        bool isBaseTable = string.Equals(dataSetInfo.Kind, "Table", StringComparison.OrdinalIgnoreCase);
        // Queries and linked tables get an empty key set, so every field is built read-only and
        // isEditable stays false.
        HashSet<string> primaryKeyNames = isBaseTable
            ? ReadPrimaryKeyNames(connection, dataSetName!)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using OleDbCommand command = new($"SELECT * FROM {QuoteIdentifier(dataSetName!)}", connection);
        using OleDbDataReader reader = command.ExecuteReader(isBaseTable
            ? CommandBehavior.KeyInfo
            : CommandBehavior.Default) ?? throw new InvalidOperationException("The Access table/query did not return a result set.");

        if (isBaseTable)
        {
            // Only adds the columns the reader marks as keys to the set from the schema rowset; it
            // never removes any.
            AugmentPrimaryKeysFromReaderSchema(reader, primaryKeyNames);
        }

        // Writes are allowed only for a base table with at least one key column; otherwise every
        // field is forced read-only whatever the schema says.
        IReadOnlyList<AccessEditableField> fields = BuildEditableFields(reader, primaryKeyNames, allowWrites: isBaseTable && primaryKeyNames.Count > 0);
        bool isEditable = isBaseTable && primaryKeyNames.Count > 0 && fields.Any(field => !field.IsReadOnly);
        string editabilityMessage = BuildEditabilityMessage(dataSetInfo.Kind, primaryKeyNames, fields, isEditable);
        // Every column is a string, so the grid holds display text, and parsing back to typed
        // values happens only at save time.
        DataTable table = CreateEditableTable(fields);
        List<AccessEditableRow> editableRows = [];

        while (reader.Read())
        {
            // The check runs before a row is added, so exactly maximumRecords rows load; reading
            // row maximumRecords + 1 (e.g. row 100,001 at the default) throws, and nothing partial
            // is returned.
            if (editableRows.Count >= maximumRecords)
            {
                throw new InvalidOperationException(
                    $"The Access table contains more than {maximumRecords:N0} records. " +
                    "Reduce the table size before editing it in TalviRen.");
            }

            DataRow row = table.NewRow();
            Dictionary<string, string?> originalValues = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string?> keyValues = new(StringComparer.OrdinalIgnoreCase);

            foreach (AccessEditableField field in fields)
            {
                // A null database value is passed as null. The canonical string becomes both the
                // concurrency baseline and, for key fields, the row identity used by later saves.
                // Only the grid cell gets the regional display form.
                string? canonical = AccessDataEditorValueCodec.ToCanonicalValue(
                    reader.IsDBNull(field.Ordinal) ? null : reader.GetValue(field.Ordinal),
                    field.FieldType,
                    field.StorageType);

                originalValues[field.Name] = canonical;
                if (field.IsPrimaryKey)
                {
                    keyValues[field.Name] = canonical;
                }

                row[field.Name] = AccessDataEditorValueCodec.ToDisplayValue(
                    canonical,
                    field.FieldType,
                    field.StorageType,
                    regionalFormatting);
            }

            table.Rows.Add(row);
            // Row order in editableRows matches the DataTable's row order, which is how a grid row
            // index maps back to its original and key values.
            editableRows.Add(new AccessEditableRow
            {
                OriginalValues = originalValues,
                KeyValues = keyValues
            });
        }

        // Marks every loaded row Unchanged, so later grid changes appear as modifications and not
        // as added rows.
        table.AcceptChanges();
        // SourceLastWriteUtc is left at default here because the caller stamps it after the
        // connection is closed.
        return new AccessEditableData
        {
            ProviderName = providerName,
            DataSetName = dataSetName!,
            DataSetKind = dataSetInfo.Kind,
            Fields = fields,
            Rows = editableRows,
            Table = table,
            SourceLastWriteUtc = default,
            IsEditable = isEditable,
            EditabilityMessage = editabilityMessage
        };
    }

    private static AccessDataSaveResult SaveEditsDirect(
        string filePath,
        string? dataSetName,
        IReadOnlyList<AccessRowEdit> edits,
        DateTimeOffset expectedSourceLastWriteUtc,
        RegionalFormatSettings regionalFormatting)
    {
        // Runs before any connection is opened, so a file changed since load fails without
        // touching the database.
        EnsureSourceTimestampMatches(filePath, expectedSourceLastWriteUtc);
        int savedRows = 0;
        int savedCells = 0;

        using OleDbConnection connection = OpenDirectConnection(filePath, out _);
        AccessDataSetInfo dataSetInfo = FindDataSet(connection, dataSetName);
        // Queries and linked tables are refused even if the caller sent edits for them.
        if (!string.Equals(dataSetInfo.Kind, "Table", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("D7.3 writes only to base Access tables. Saved queries and linked tables remain read-only.");
        }

        // Keys are re-read from the schema rowset alone; columns that only the reader's key info
        // marks as keys are not used here.
        HashSet<string> primaryKeyNames = ReadPrimaryKeyNames(connection, dataSetName!);
        if (primaryKeyNames.Count == 0)
        {
            throw new InvalidOperationException(
                "Access table '" + dataSetName + "' does not have an explicit primary key. " +
                "D7.3 will not write to a table without a primary key.");
        }

        // allowWrites is true, so each field's read-only flag comes only from its own schema
        // flags, key status, AutoNumber status and storage type.
        IReadOnlyList<AccessEditableField> schemaFields = ReadSchemaFields(connection, dataSetName!, primaryKeyNames);
        Dictionary<string, AccessEditableField> fieldByName = schemaFields.ToDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);

        using OleDbTransaction transaction = connection.BeginTransaction();
        try
        {
            foreach (AccessRowEdit rowEdit in edits)
            {
                // Rows with no changed cells are skipped and not counted in savedRows.
                if (rowEdit.Cells.Count == 0)
                {
                    continue;
                }

                // Runs before any cell is parsed, so a row without usable key values fails before
                // any SQL is built for it.
                ValidateKeyValues(rowEdit, primaryKeyNames, fieldByName);
                List<PreparedCellEdit> preparedCells = [];
                foreach (AccessCellEdit cellEdit in rowEdit.Cells)
                {
                    if (!fieldByName.TryGetValue(cellEdit.FieldName, out AccessEditableField? field) || field is null)
                    {
                        throw new InvalidOperationException("Access field '" + cellEdit.FieldName + "' no longer exists.");
                    }

                    // Repeats the grid's read-only rules on the server side, so a key, AutoNumber
                    // or unsupported field can't be written even if the caller asks.
                    if (field.IsReadOnly || field.IsPrimaryKey || field.IsAutoIncrement)
                    {
                        throw new InvalidOperationException("Access field '" + field.DisplayName + "' is read-only and cannot be changed.");
                    }

                    // Turns the user's regional-format text back into a canonical value whose null
                    // flag decides whether DBNull is bound in the SET clause.
                    AccessCanonicalValue newValue = AccessDataEditorValueCodec.ParseEditedValue(
                        cellEdit.Value,
                        field.FieldType,
                        field.StorageType,
                        field.IsNullable,
                        regionalFormatting,
                        field.DisplayName);
                    // The original value comes from the edit itself, so the WHERE clause compares
                    // against what the caller says it loaded.
                    preparedCells.Add(new PreparedCellEdit(field, newValue, cellEdit.OriginalCanonicalValue));
                }

                int affectedRows = ExecuteRowUpdate(
                    connection,
                    transaction,
                    dataSetName!,
                    rowEdit,
                    primaryKeyNames,
                    fieldByName,
                    preparedCells);

                // Zero means the key no longer exists or a compared original value changed. Any
                // count other than one throws, and the catch below rolls back every row updated
                // earlier in this save.
                if (affectedRows != 1)
                {
                    throw new DBConcurrencyException(
                        $"Access record {rowEdit.RowIndex + 1:N0} changed after the Data Editor loaded it. " +
                        "No partial changes were committed. Reload the data and review the record before saving again.");
                }

                savedRows++;
                savedCells += preparedCells.Count;
            }

            // Commit happens only after every row has updated exactly one record, so a save is
            // all-or-nothing.
            transaction.Commit();
        }
        catch
        {
            try
            {
                transaction.Rollback();
            }
            catch
            {
                // Preserve the original failure.
            }

            // Rethrows the original exception with its stack intact once the rollback has been
            // attempted.
            throw;
        }

        // The timestamp is read after the connection is disposed, giving the caller the baseline
        // to pass to its next save.
        return new AccessDataSaveResult(savedRows, savedCells, GetLastWriteUtc(filePath));
    }

    /// <summary>
    /// Builds one UPDATE that matches a row by its keys and by each edited cell's original value.
    /// Example: keys A (ordinal 0) and B (ordinal 1), with Name edited from "x" and Note edited
    /// from null, gives UPDATE [T] SET [Name] = ?, [Note] = ? WHERE [A] = ? AND [B] = ? AND [Name]
    /// = ? AND [Note] IS NULL, with five parameters bound in that order.
    /// </summary>
    private static int ExecuteRowUpdate(
        OleDbConnection connection,
        OleDbTransaction transaction,
        string dataSetName,
        AccessRowEdit rowEdit,
        IReadOnlyCollection<string> primaryKeyNames,
        IReadOnlyDictionary<string, AccessEditableField> fieldByName,
        IReadOnlyList<PreparedCellEdit> preparedCells)
    {
        List<string> setClauses = [];
        foreach (PreparedCellEdit cellEdit in preparedCells)
        {
            setClauses.Add(QuoteIdentifier(cellEdit.Field.Name) + " = ?");
        }

        List<string> whereClauses = [];
        // Keys are ordered by ordinal here and again when binding, so each key placeholder lines
        // up with its parameter.
        foreach (string keyName in primaryKeyNames.OrderBy(name => fieldByName[name].Ordinal))
        {
            AccessKeyValue? keyValue = rowEdit.KeyValues.FirstOrDefault(key =>
                string.Equals(key.Name, keyName, StringComparison.OrdinalIgnoreCase));
            if (keyValue is null)
            {
                throw new InvalidOperationException("The primary-key value for '" + keyName + "' is missing.");
            }

            if (keyValue.CanonicalValue is null)
            {
                throw new InvalidOperationException("Primary-key field '" + keyName + "' contains NULL. D7.3 cannot safely update that record.");
            }

            whereClauses.Add(QuoteIdentifier(keyName) + " = ?");
        }

        foreach (PreparedCellEdit cellEdit in preparedCells)
        {
            // A null original gets IS NULL and no placeholder, because "= NULL" never matches; the
            // binding loop below skips the same cells to keep positions aligned.
            if (cellEdit.OriginalCanonicalValue is null)
            {
                whereClauses.Add(QuoteIdentifier(cellEdit.Field.Name) + " IS NULL");
            }
            else
            {
                whereClauses.Add(QuoteIdentifier(cellEdit.Field.Name) + " = ?");
            }
        }

        string sql = "UPDATE " + QuoteIdentifier(dataSetName) + " " +
                     "SET " + string.Join(", ", setClauses) + " " +
                     "WHERE " + string.Join(" AND ", whereClauses);

        using OleDbCommand command = new(sql, connection, transaction);
        // OLE DB binds "?" placeholders by position, not by name, so the three groups must be
        // added in the same order the clauses were built: SET values, then keys, then non-null
        // originals.
        foreach (PreparedCellEdit cellEdit in preparedCells)
        {
            AddTypedParameter(
                command.Parameters,
                "@set",
                cellEdit.Field,
                AccessDataEditorValueCodec.ToOleDbValue(
                    cellEdit.NewValue.Value,
                    cellEdit.Field.FieldType,
                    cellEdit.Field.StorageType,
                    cellEdit.NewValue.IsNull));
        }

        foreach (string keyName in primaryKeyNames.OrderBy(name => fieldByName[name].Ordinal))
        {
            AccessEditableField field = fieldByName[keyName];
            // Repeats the null check above; a missing key entry would already have thrown in the
            // WHERE loop, so First cannot fail here.
            string canonical = rowEdit.KeyValues.First(key => string.Equals(key.Name, keyName, StringComparison.OrdinalIgnoreCase)).CanonicalValue
                ?? throw new InvalidOperationException("Primary-key field '" + keyName + "' cannot be NULL.");
            AddTypedParameter(
                command.Parameters,
                "@key",
                field,
                AccessDataEditorValueCodec.ToOleDbValue(canonical, field.FieldType, field.StorageType, isNull: false));
        }

        foreach (PreparedCellEdit cellEdit in preparedCells)
        {
            if (cellEdit.OriginalCanonicalValue is null)
            {
                continue;
            }

            AddTypedParameter(
                command.Parameters,
                "@original",
                cellEdit.Field,
                AccessDataEditorValueCodec.ToOleDbValue(
                    cellEdit.OriginalCanonicalValue,
                    cellEdit.Field.FieldType,
                    cellEdit.Field.StorageType,
                    isNull: false));
        }

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// WHERE 1 = 0 returns no rows, and SchemaOnly with KeyInfo asks only for column metadata, so
    /// the same field rules as a read can be rebuilt cheaply at save time.
    /// </summary>
    private static IReadOnlyList<AccessEditableField> ReadSchemaFields(OleDbConnection connection, string dataSetName, ISet<string> primaryKeyNames)
    {
        using OleDbCommand command = new($"SELECT * FROM {QuoteIdentifier(dataSetName)} WHERE 1 = 0", connection);
        using OleDbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo)
            ?? throw new InvalidOperationException("The Access table schema could not be read.");
        return BuildEditableFields(reader, primaryKeyNames, allowWrites: true);
    }

    private static IReadOnlyList<AccessEditableField> BuildEditableFields(OleDbDataReader reader, ISet<string> primaryKeyNames, bool allowWrites)
    {
        DataTable? schemaTable = reader.GetSchemaTable();
        List<AccessEditableField> fields = [];
        // Fields are built in reader ordinal order, so a field's Ordinal is both its reader column
        // index and its schema-table row index.
        for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            string name = reader.GetName(ordinal);
            Type? clrType = null;
            // A column whose CLR type can't be resolved gets a null type, which the codec maps to
            // its fallback storage and field types instead of failing the whole read.
            try
            {
                clrType = reader.GetFieldType(ordinal);
            }
            catch
            {
                clrType = null;
            }

            string storageType = AccessDataEditorValueCodec.GetStorageType(clrType);
            DataFieldType fieldType = AccessDataEditorValueCodec.MapFieldType(clrType);
            // Missing schema flags fall back to nullable, not AutoNumber, writable and not long.
            bool allowDbNull = ReadSchemaBoolean(schemaTable, ordinal, "AllowDBNull", defaultValue: true);
            bool isAutoIncrement = ReadSchemaBoolean(schemaTable, ordinal, "IsAutoIncrement", defaultValue: false);
            bool isReadOnly = ReadSchemaBoolean(schemaTable, ordinal, "IsReadOnly", defaultValue: false);
            bool isLong = ReadSchemaBoolean(schemaTable, ordinal, "IsLong", defaultValue: false);
            int providerType = ReadSchemaInt32(schemaTable, ordinal, "ProviderType", -1);
            int columnSize = ReadSchemaInt32(schemaTable, ordinal, "ColumnSize", 0);
            bool isPrimaryKey = primaryKeyNames.Contains(name);
            // Binary and Unknown storage can't round-trip through a text cell, so those fields are
            // always read-only.
            bool isUnsupportedStorage = storageType is "Binary" or "Unknown";

            // A field is writable only if writes are allowed for the data set and it is not schema
            // read-only, a key, AutoNumber or unsupported storage.
            fields.Add(new AccessEditableField
            {
                Name = name,
                DisplayName = name,
                FieldType = fieldType,
                StorageType = storageType,
                ProviderType = providerType,
                ColumnSize = columnSize,
                IsLong = isLong,
                Ordinal = ordinal,
                IsNullable = allowDbNull,
                IsPrimaryKey = isPrimaryKey,
                IsAutoIncrement = isAutoIncrement,
                IsReadOnly = !allowWrites || isReadOnly || isPrimaryKey || isAutoIncrement || isUnsupportedStorage
            });
        }

        return fields;
    }

    internal static DataTable CreateEditableTable(IReadOnlyList<AccessEditableField> fields)
    {
        DataTable table = new();
        foreach (AccessEditableField field in fields)
        {
            table.Columns.Add(field.Name, typeof(string));
        }

        return table;
    }

    /// <summary>
    /// Schema rows whose IsKey value is not a true bool, including DBNull, are skipped, as are
    /// blank column names.
    /// </summary>
    private static void AugmentPrimaryKeysFromReaderSchema(OleDbDataReader reader, ISet<string> primaryKeyNames)
    {
        DataTable? schemaTable = reader.GetSchemaTable();
        if (schemaTable is null || !schemaTable.Columns.Contains("IsKey") || !schemaTable.Columns.Contains("ColumnName"))
        {
            return;
        }

        foreach (DataRow row in schemaTable.Rows)
        {
            if (row["IsKey"] is not bool isKey || !isKey)
            {
                continue;
            }

            string name = Convert.ToString(row["ColumnName"], CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(name))
            {
                primaryKeyNames.Add(name);
            }
        }
    }

    /// <summary>
    /// Returns an empty set when the schema rowset is missing, lacks COLUMN_NAME, or the provider
    /// throws, so callers treat the data set as keyless.
    /// </summary>
    private static HashSet<string> ReadPrimaryKeyNames(OleDbConnection connection, string dataSetName)
    {
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The restriction array filters the Primary_Keys rowset by table name alone, leaving
            // catalog and schema open.
            DataTable? keyTable = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, [null, null, dataSetName]);
            if (keyTable is null)
            {
                return result;
            }

            foreach (DataRow row in keyTable.Rows)
            {
                if (!keyTable.Columns.Contains("COLUMN_NAME"))
                {
                    break;
                }

                string name = Convert.ToString(row["COLUMN_NAME"], CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    result.Add(name);
                }
            }
        }
        catch (OleDbException)
        {
            // Some ACE schema functions can fail for saved queries or linked
            // tables. The caller converts an empty key set into an honest
            // read-only result instead of guessing row identity.
        }

        return result;
    }

    /// <summary>
    /// GetSchema("Tables") lists tables and views; the first case-insensitive name match wins, and
    /// its TABLE_TYPE decides the kind.
    /// </summary>
    private static AccessDataSetInfo FindDataSet(OleDbConnection connection, string? dataSetName)
    {
        if (string.IsNullOrWhiteSpace(dataSetName))
        {
            throw new InvalidOperationException("Choose an Access table or saved query.");
        }

        DataTable tablesTable = connection.GetSchema("Tables");
        foreach (DataRow row in tablesTable.Rows)
        {
            string name = Convert.ToString(row["TABLE_NAME"], CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.Equals(name, dataSetName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string type = Convert.ToString(row["TABLE_TYPE"], CultureInfo.InvariantCulture) ?? string.Empty;
            return new AccessDataSetInfo
            {
                Name = name,
                Kind = GetDataSetKind(type)
            };
        }

        throw new InvalidOperationException("The Access table or query '" + dataSetName + "' could not be found. It may have been renamed or removed.");
    }

    /// <summary>
    /// Checks run in a fixed order, so a query always gets the query message even if it also lacks
    /// a key or writable fields.
    /// </summary>
    private static string BuildEditabilityMessage(string dataSetKind, IReadOnlyCollection<string> primaryKeyNames, IReadOnlyList<AccessEditableField> fields, bool isEditable)
    {
        if (!string.Equals(dataSetKind, "Table", StringComparison.OrdinalIgnoreCase))
        {
            return "Read-only: D7.3 writes only to base Access tables. Saved queries and linked tables are intentionally protected.";
        }

        if (primaryKeyNames.Count == 0)
        {
            return "Read-only: this Access table has no explicit primary key. Add a primary key in Access before editing it from TalviRen.";
        }

        if (!fields.Any(field => !field.IsReadOnly))
        {
            return "Read-only: the table has no supported writable fields.";
        }

        if (!isEditable)
        {
            return "Read-only Access data.";
        }

        // Key names are taken from fields flagged as keys, in column order, e.g. "CustomerId,
        // LineNo" for a two-column key.
        string keyText = string.Join(", ", fields.Where(field => field.IsPrimaryKey).OrderBy(field => field.Ordinal).Select(field => field.DisplayName));
        // The count comes from the key-name set, so the wording reads composite when more than one
        // name is in it.
        string keyKind = primaryKeyNames.Count > 1 ? "composite primary key" : "primary key";
        return $"Editable base table · {keyKind}: {keyText}. Primary-key/AutoNumber/binary fields remain read-only; Long Text is supported.";
    }

    /// <summary>
    /// Requires every primary-key name to still be a table column and to have a non-null value on
    /// the row edit; extra key values supplied by the caller are ignored.
    /// </summary>
    private static void ValidateKeyValues(
        AccessRowEdit rowEdit,
        ISet<string> primaryKeyNames,
        IReadOnlyDictionary<string, AccessEditableField> fieldByName)
    {
        foreach (string keyName in primaryKeyNames)
        {
            if (!fieldByName.ContainsKey(keyName))
            {
                throw new InvalidOperationException("Primary-key field '" + keyName + "' no longer exists.");
            }

            AccessKeyValue? keyValue = rowEdit.KeyValues.FirstOrDefault(key => string.Equals(key.Name, keyName, StringComparison.OrdinalIgnoreCase));
            if (keyValue is null || keyValue.CanonicalValue is null)
            {
                throw new InvalidOperationException($"Record {rowEdit.RowIndex + 1:N0} does not have a usable value for primary key '{keyName}'.");
            }
        }
    }

    /// <summary>
    /// Assumes schema row N describes reader column N; any value that is not a bool, including
    /// DBNull, yields the default.
    /// </summary>
    private static bool ReadSchemaBoolean(DataTable? schemaTable, int ordinal, string columnName, bool defaultValue)
    {
        if (schemaTable is null || ordinal < 0 || ordinal >= schemaTable.Rows.Count || !schemaTable.Columns.Contains(columnName))
        {
            return defaultValue;
        }

        object? value = schemaTable.Rows[ordinal][columnName];
        return value is bool boolValue ? boolValue : defaultValue;
    }

    /// <summary>
    /// Out-of-range numbers are clamped instead of failing, e.g. a size reported as 5,000,000,000
    /// becomes int.MaxValue. Values that can't be converted give the default.
    /// </summary>
    private static int ReadSchemaInt32(DataTable? schemaTable, int ordinal, string columnName, int defaultValue)
    {
        if (schemaTable is null || ordinal < 0 || ordinal >= schemaTable.Rows.Count || !schemaTable.Columns.Contains(columnName))
        {
            return defaultValue;
        }

        object? value = schemaTable.Rows[ordinal][columnName];
        if (value is null || value is DBNull)
        {
            return defaultValue;
        }

        try
        {
            long number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (number > int.MaxValue)
            {
                return int.MaxValue;
            }

            if (number < int.MinValue)
            {
                return int.MinValue;
            }

            return (int)number;
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Size is set only for character and binary types of known width that are not long, so
    /// memo-style text is never truncated to a reported column size. A null value is bound as
    /// DBNull.
    /// </summary>
    private static void AddTypedParameter(OleDbParameterCollection parameters, string name, AccessEditableField field, object? value)
    {
        OleDbType oleDbType = ResolveOleDbType(field);
        OleDbParameter parameter = new(name, oleDbType);
        if (field.ColumnSize > 0 && !field.IsLong && IsSizedParameterType(oleDbType))
        {
            parameter.Size = field.ColumnSize;
        }

        parameter.Value = value ?? DBNull.Value;
        _ = parameters.Add(parameter);
    }

    /// <summary>
    /// Uses the provider type from the schema when it is a defined OleDbType value. Otherwise it
    /// maps by storage type, e.g. ProviderType -1 with StorageType "Int32" gives Integer, and a
    /// non-long String gives VarWChar.
    /// </summary>
    private static OleDbType ResolveOleDbType(AccessEditableField field)
    {
        if (field.ProviderType >= 0 && Enum.IsDefined(typeof(OleDbType), field.ProviderType))
        {
            return (OleDbType)field.ProviderType;
        }

        return field.StorageType switch
        {
            "Guid" => OleDbType.Guid,
            "Byte" => OleDbType.UnsignedTinyInt,
            "Int16" => OleDbType.SmallInt,
            "Int32" => OleDbType.Integer,
            "Int64" => OleDbType.BigInt,
            "Single" => OleDbType.Single,
            "Double" => OleDbType.Double,
            "Decimal" => OleDbType.Decimal,
            "Boolean" => OleDbType.Boolean,
            "DateTime" => OleDbType.DBTimeStamp,
            "Binary" => OleDbType.LongVarBinary,
            "String" when field.IsLong => OleDbType.LongVarWChar,
            _ => OleDbType.VarWChar
        };
    }

    private static bool IsSizedParameterType(OleDbType type)
        => type is OleDbType.Binary or OleDbType.Char or OleDbType.WChar or OleDbType.VarChar or OleDbType.VarWChar or OleDbType.VarBinary;

    /// <summary>
    /// Tries each provider and returns the first open connection, which the caller owns and must
    /// dispose. If every attempt failed because the provider is unregistered, it throws the
    /// bridge-trigger exception. Any mix that includes another error throws a plain
    /// InvalidOperationException listing all failures.
    /// </summary>
    private static OleDbConnection OpenDirectConnection(string filePath, out string providerName)
    {
        List<string> failures = [];
        int providerMissingCount = 0;
        foreach (string provider in ProviderCandidates)
        {
            OleDbConnection connection = new(BuildConnectionString(provider, filePath));
            try
            {
                connection.Open();
                providerName = provider;
                return connection;
            }
            catch (Exception exception) when (exception is OleDbException or InvalidOperationException)
            {
                failures.Add($"{provider}: {exception.Message}");
                if (IsProviderNotRegistered(exception))
                {
                    providerMissingCount++;
                }
                // A failed connection is disposed at once so no unopened connection outlives its
                // attempt.
                connection.Dispose();
            }
        }

        providerName = string.Empty;
        if (providerMissingCount == ProviderCandidates.Length)
        {
            throw new AccessDirectProviderUnavailableException(string.Join("\n", failures));
        }

        throw new InvalidOperationException(BuildOpenFailureMessage(
            heading: "TalviRen found a 64-bit Microsoft ACE OLE DB provider, but the Access database could not be opened.",
            failures: failures));
    }

    /// <summary>
    /// Walks the whole inner-exception chain and matches either a specific HResult or message
    /// fragments, so detection depends on the English wording of provider errors.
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
    /// The password, if any, comes from the per-file session store, is added only when non-empty,
    /// and PersistSecurityInfo is off for the resulting connection.
    /// </summary>
    private static string BuildConnectionString(string provider, string filePath)
    {
        OleDbConnectionStringBuilder builder = new()
        {
            Provider = provider,
            DataSource = filePath,
            PersistSecurityInfo = false
        };

        string? password = AccessSessionPasswordStore.Get(filePath);
        if (!string.IsNullOrEmpty(password))
        {
            builder["Jet OLEDB:Database Password"] = password;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Adds the password hint whenever any failure text contains "password", in any case, and
    /// always appends the raw per-provider details.
    /// </summary>
    private static string BuildOpenFailureMessage(string heading, IReadOnlyCollection<string> failures)
    {
        string details = string.Join("\n", failures);
        bool mayBeProtected = failures.Any(failure =>
            failure.Contains("password", StringComparison.OrdinalIgnoreCase));

        return heading + (mayBeProtected
            ? "\n\nThe database appears to require a password, or the supplied password is not valid. Reconnect the Access source and enter the password. TalviRen never stores Access passwords inside .slabel documents. Use Connect Access Data to enter or update the password."
            : string.Empty) +
            "\n\n" + details;
    }

    /// <summary>
    /// Keeps the bridge exception as the inner exception so its stack and type stay available to
    /// callers.
    /// </summary>
    private static InvalidOperationException BuildBridgeFailure(
        AccessDirectProviderUnavailableException directException,
        Exception bridgeException,
        string action)
        => new(
            "TalviRen could not " + action + ". No compatible 64-bit ACE provider is registered for the main application, and the 32-bit Access compatibility bridge also failed.\n\n" +
            "64-bit direct provider check:\n" + directException.ProviderDetails + "\n\n" +
            "32-bit compatibility bridge:\n" + bridgeException.Message,
            bridgeException);

    /// <summary>
    /// Anything other than VIEW or a LINK-prefixed type, in any case, is treated as a base table.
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

    /// <summary>
    /// Doubles closing brackets so a name can't end the quoted identifier early, e.g. "a]b" becomes
    /// "[a]]b]".
    /// </summary>
    private static string QuoteIdentifier(string identifier)
        => "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// Uses a zero offset, so the value is always UTC and compares by ticks without time-zone
    /// shifts.
    /// </summary>
    private static DateTimeOffset GetLastWriteUtc(string filePath)
        => new(File.GetLastWriteTimeUtc(filePath), TimeSpan.Zero);

    /// <summary>
    /// Requires an exact tick match, so any later write to the file, even one that leaves the
    /// edited rows unchanged, blocks the save.
    /// </summary>
    private static void EnsureSourceTimestampMatches(string filePath, DateTimeOffset expected)
    {
        DateTimeOffset current = GetLastWriteUtc(filePath);
        if (current.UtcDateTime.Ticks != expected.UtcDateTime.Ticks)
        {
            throw new InvalidOperationException("The Access database changed after the Data Editor loaded it. Reload the data before saving so external changes are not overwritten.");
        }
    }

    /// <summary>
    /// The extension and existence checks use the full path, but callers keep passing the original
    /// path string on to the connection.
    /// </summary>
    private static void ValidateFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Choose a Microsoft Access database file.", nameof(filePath));
        }

        string fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The Microsoft Access database file could not be found.", fullPath);
        }

        string extension = Path.GetExtension(fullPath);
        if (!extension.Equals(".accdb", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".mdb", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("D7.3 supports Microsoft Access .accdb and .mdb files.");
        }
    }

    /// <summary>
    /// Pairs the resolved field with its parsed new value and the caller-supplied original
    /// canonical value that the WHERE clause compares against.
    /// </summary>
    private sealed record PreparedCellEdit(AccessEditableField Field, AccessCanonicalValue NewValue, string? OriginalCanonicalValue);

    /// <summary>
    /// Raised only when every candidate provider is unregistered; ProviderDetails keeps the
    /// per-provider messages for the combined bridge failure text.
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
}
