/*
 * Opens an Access .accdb or .mdb file through the ACE OLE DB provider and serves five request
 * operations: listing data sets, a capped preview, a full read with a hard row cap, an editable
 * read with per-field edit rules, and saving cell edits. Execute validates the path, refreshes the
 * shared static password, then dispatches; each operation opens and disposes its own connection
 * through OpenConnection. Reads return values as invariant-culture strings from
 * ConvertReaderValue, and SaveEdits parses those strings back with ToOleDbValue, so the two
 * formats must stay in step. Saves rely on the file's last-write ticks and on original cell values
 * to detect conflicting changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TalviRen.AccessBridge {
    /// <summary>
    /// Every member except Execute is static, so the only state shared between calls is
    /// DatabasePassword, which Execute overwrites at the start of every request before any
    /// connection string is built.
    /// </summary>
    internal sealed class AccessBridgeService {
        /// <summary>
        /// Order matters: OpenConnection tries these first to last and keeps the first that opens,
        /// and its error summary reports a missing provider only when every entry here failed as
        /// not registered.
        /// </summary>
        private static readonly string[] ProviderCandidates = new[] {
            "Microsoft.ACE.OLEDB.16.0",
            "Microsoft.ACE.OLEDB.12.0"
        };
        /// <summary>
        /// Read by BuildConnectionString; because it is static, all instances and concurrent
        /// requests share one value, and an empty string means no password is added to the
        /// connection string.
        /// </summary>
        private static string DatabasePassword = string.Empty;

        /// <summary>
        /// The path is validated before the password or operation is looked at, so a missing or
        /// non-Access file fails first. Operation names match exactly after trimming and are
        /// case-sensitive; a null operation becomes empty and reaches the unsupported branch.
        /// MaximumRows of zero or less picks a default: 200 for previews, 100000 for full and
        /// editable reads; SaveEdits ignores it. For example MaximumRows = -5 with ReadPreview
        /// reads up to 200 rows.
        /// </summary>
        public AccessBridgeResponse Execute(AccessBridgeRequest request) {
            if (request == null) { throw new ArgumentNullException("request"); }
            ValidateFilePath(request.FilePath);
            // Refreshed on every request, so a password set or cleared in the environment takes
            // effect on the next connection; an unset variable means no password.
            DatabasePassword = Environment.GetEnvironmentVariable("TALVIREN_ACCESS_PASSWORD") ?? string.Empty;
            switch ((request.Operation ?? string.Empty).Trim()) {
                case "GetDataSets": return GetDataSets(request.FilePath);
                case "ReadPreview": return ReadPreview(request.FilePath, request.DataSetName, request.MaximumRows <= 0 ? 200 : request.MaximumRows);
                case "ReadData": return ReadData(request.FilePath, request.DataSetName, request.MaximumRows <= 0 ? 100000 : request.MaximumRows);
                case "ReadEditableData": return ReadEditableData(request.FilePath, request.DataSetName, request.MaximumRows <= 0 ? 100000 : request.MaximumRows);
                case "SaveEdits": return SaveEdits(request.FilePath, request.DataSetName, request.Edits, request.ExpectedSourceLastWriteUtcTicks);
                default: throw new InvalidOperationException("The Access bridge request operation is not supported.");
            }
        }

        /// <summary>
        /// Returns the filtered, de-duplicated list from ReadDataSets with whichever provider
        /// actually opened the file; the list is fully built before the connection is disposed.
        /// </summary>
        private static AccessBridgeResponse GetDataSets(string filePath) {
            string providerName;
            using (var connection = OpenConnection(filePath, out providerName)) {
                return new AccessBridgeResponse {
                    Success = true,
                    ProviderName = providerName,
                    DataSets = ReadDataSets(connection)
                };
            }
        }

        /// <summary>
        /// Limits rows twice: TOP n in the SQL keeps the provider from returning more, and ReadRows
        /// is told to stop quietly at n instead of throwing, so a preview never fails on a large
        /// source.
        /// </summary>
        private static AccessBridgeResponse ReadPreview(string filePath, string dataSetName, int maximumRows) {
            // The count is concatenated straight into the TOP clause, so a non-positive value is
            // refused here for direct callers.
            if (maximumRows <= 0) { throw new ArgumentOutOfRangeException("maximumRows"); }
            string providerName;
            using (var connection = OpenConnection(filePath, out providerName)) {
                // The name is checked against the listed data sets before it is spliced into SQL,
                // so an unknown name or an MSys or ~ system object is refused with a readable
                // message instead of a provider error.
                EnsureDataSetExists(connection, dataSetName);
                // The count is formatted with the invariant culture so the TOP clause holds plain
                // digits on any locale; the name goes through QuoteIdentifier.
                using (var command = new OleDbCommand("SELECT TOP " + maximumRows.ToString(CultureInfo.InvariantCulture) + " * FROM " + QuoteIdentifier(dataSetName), connection))
                using (var reader = command.ExecuteReader()) {
                    if (reader == null) { throw new InvalidOperationException("The Access data source did not return a result set."); }
                    // BuildFields renames blank and duplicate column names and marks every field
                    // read-only, since preview results are never edited.
                    var fields = BuildFields(reader);
                    var rows = ReadRows(reader, fields, maximumRows, false);
                    return new AccessBridgeResponse {
                        Success = true,
                        ProviderName = providerName,
                        DataSetName = dataSetName,
                        Fields = fields,
                        Rows = rows
                    };
                }
            }
        }

        /// <summary>
        /// Unlike the preview, the SQL has no TOP clause and ReadRows is told to throw when more
        /// than maximumRecords rows exist, so merge data is either complete or rejected, never
        /// silently cut. With the default 100000, a source with 100001 rows fails when that last
        /// row is read.
        /// </summary>
        private static AccessBridgeResponse ReadData(string filePath, string dataSetName, int maximumRecords) {
            if (maximumRecords <= 0) { throw new ArgumentOutOfRangeException("maximumRecords"); }
            string providerName;
            using (var connection = OpenConnection(filePath, out providerName)) {
                EnsureDataSetExists(connection, dataSetName);
                using (var command = new OleDbCommand("SELECT * FROM " + QuoteIdentifier(dataSetName), connection))
                using (var reader = command.ExecuteReader()) {
                    if (reader == null) { throw new InvalidOperationException("The Access data source did not return a result set."); }
                    var fields = BuildFields(reader);
                    var rows = ReadRows(reader, fields, maximumRecords, true);
                    return new AccessBridgeResponse {
                        Success = true,
                        ProviderName = providerName,
                        DataSetName = dataSetName,
                        Fields = fields,
                        Rows = rows
                    };
                }
            }
        }

        /// <summary>
        /// Editability is decided in three steps: only data sets listed as Table qualify, their key
        /// names come from the provider's Primary_Keys schema and are then topped up from the
        /// reader's KeyInfo schema, and at least one field must stay writable. Queries and linked
        /// tables get an empty key set, so all their fields are read-only. The file's last-write
        /// ticks are returned for SaveEdits to compare.
        /// </summary>
        private static AccessBridgeResponse ReadEditableData(string filePath, string dataSetName, int maximumRecords) {
            string providerName;
            AccessBridgeResponse response;
            using (var connection = OpenConnection(filePath, out providerName)) {
                // FindDataSet both validates the name and supplies its Kind; it throws for an
                // unknown name, so the SQL below only ever uses a listed name.
                var dataSet = FindDataSet(connection, dataSetName);
                bool isTable = string.Equals(dataSet.Kind, "Table", StringComparison.OrdinalIgnoreCase);
                var itemPrimaryKeys = isTable
                    ? ReadPrimaryKeyNames(connection, dataSetName)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // KeyInfo is requested only for tables so the reader's schema table carries the
                // IsKey flags used just below; queries use the default behaviour.
                using (var command = new OleDbCommand("SELECT * FROM " + QuoteIdentifier(dataSetName), connection))
                using (var reader = command.ExecuteReader(isTable
                    ? CommandBehavior.KeyInfo
                    : CommandBehavior.Default)) {
                    if (reader == null) { throw new InvalidOperationException("The Access table/query did not return a result set."); }
                    if (isTable) {
                        // Columns the reader flags as keys are added to the Primary_Keys result,
                        // so a key that lookup missed, or that failed with an OleDbException, can
                        // still make the table editable.
                        AugmentPrimaryKeysFromReaderSchema(reader, itemPrimaryKeys);
                    }
                    // With no key found, allowWrites is false and every field is read-only; names
                    // stay raw so they match the key set and the identifiers SaveEdits later uses.
                    var fields = BuildEditableFields(reader, itemPrimaryKeys, isTable && itemPrimaryKeys.Count > 0);
                    var rows = ReadRows(reader, fields, maximumRecords, true);
                    // All three conditions are needed; a keyed table whose other columns are all
                    // key, AutoNumber, binary or provider read-only still comes back read-only.
                    bool editable = isTable && itemPrimaryKeys.Count > 0 && fields.Any(field => !field.IsReadOnly);
                    response = new AccessBridgeResponse {
                        Success = true,
                        ProviderName = providerName,
                        DataSetName = dataSetName,
                        DataSetKind = dataSet.Kind,
                        IsEditable = editable,
                        EditabilityMessage = BuildEditabilityMessage(dataSet.Kind, itemPrimaryKeys, fields, editable),
                        Fields = fields,
                        Rows = rows
                    };
                }
            }
            // Taken after the using block has disposed the connection; SaveEdits requires these
            // exact ticks back before it writes.
            response.SourceLastWriteUtcTicks = File.GetLastWriteTimeUtc(filePath).Ticks;
            return response;
        }

        /// <summary>
        /// Guards run in order: the file's last-write ticks must equal what was loaded, the data
        /// set must be a base table, and ReadPrimaryKeyNames must find a key. Each row edit becomes
        /// one UPDATE inside a single transaction; a row that does not affect exactly one record,
        /// or any exception, rolls back every earlier update and rethrows. Rows without cells are
        /// skipped and not counted. The returned ticks are read after commit so the caller can save
        /// again without reloading.
        /// </summary>
        private static AccessBridgeResponse SaveEdits(string filePath, string dataSetName, IList<AccessBridgeRowEdit> edits, long expectedSourceLastWriteUtcTicks) {
            long currentLastWriteUtcTicks = File.GetLastWriteTimeUtc(filePath).Ticks;
            // Exact tick equality: any write to the file by another program after the load, even
            // one that leaves the data unchanged, changes the value and forces a reload.
            if (currentLastWriteUtcTicks != expectedSourceLastWriteUtcTicks) {
                throw new InvalidOperationException("The Access database changed after the Data Editor loaded it. Reload the data before saving so external changes are not overwritten.");
            }
            int updatedRows = 0, updatedCells = 0;
            string providerName;
            using (var connection = OpenConnection(filePath, out providerName)) {
                if (!string.Equals(FindDataSet(connection, dataSetName).Kind, "Table", StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("D7.3 writes only to base Access tables. Saved queries and linked tables remain read-only.");
                }
                var itemPrimaryKeys = ReadPrimaryKeyNames(connection, dataSetName);
                if (itemPrimaryKeys.Count == 0) {
                    throw new InvalidOperationException("The Access table does not have an explicit primary key.");
                }
                // Field metadata is read again from the table rather than taken from the request,
                // so the read-only, key and AutoNumber checks in ExecuteRowUpdate use the current
                // schema; lookups are case-insensitive like every other name comparison here.
                var fieldByName = ReadSchemaFields(connection, dataSetName, itemPrimaryKeys)
                    .ToDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);
                using (var transaction = connection.BeginTransaction()) {
                    try {
                        foreach (var rowEdit in edits) {
                            if (rowEdit.Cells == null || rowEdit.Cells.Count == 0) { continue; }
                            // The count is 0 when the key no longer exists or an original value in
                            // the WHERE clause no longer matches; anything other than 1 is treated
                            // as a conflict.
                            int affectedRows = ExecuteRowUpdate(connection, transaction, dataSetName, rowEdit, itemPrimaryKeys, fieldByName);
                            if (affectedRows != 1) {
                                throw new DBConcurrencyException("An Access record changed after the Data Editor loaded it. No partial changes were committed. Reload and review the record before saving again.");
                            }
                            updatedRows++;
                            updatedCells += rowEdit.Cells.Count;
                        }
                        transaction.Commit();
                    } catch {
                        // A failing rollback is swallowed so the original exception, not the
                        // rollback error, reaches the caller.
                        try { transaction.Rollback(); } catch { }
                        throw;
                    }
                }
            }
            return new AccessBridgeResponse {
                Success = true,
                ProviderName = providerName,
                DataSetName = dataSetName,
                UpdatedRowCount = updatedRows,
                UpdatedCellCount = updatedCells,
                SourceLastWriteUtcTicks = File.GetLastWriteTimeUtc(filePath).Ticks
            };
        }

        /// <summary>
        /// Builds UPDATE [table] SET c1 = ?, c2 = ? WHERE key = ? AND c1 = ? AND c2 IS NULL,
        /// pinning both the key and each edited cell's original value. OLE DB parameters are
        /// positional, so they are added in placeholder order: all SET values, then keys, then
        /// non-null originals. For example editing City (original 'Leeds') and Note (original null)
        /// on key Id = 7 adds four parameters: new City, new Note, 7, 'Leeds'.
        /// </summary>
        private static int ExecuteRowUpdate(OleDbConnection connection, OleDbTransaction transaction, string dataSetName, AccessBridgeRowEdit rowEdit, ISet<string> primaryKeys, IDictionary<string, AccessBridgeField> fieldByName) {
            var setSql = new List<string>();
            var cells = rowEdit.Cells ?? new List<AccessBridgeCellEdit>();
            foreach (var cellEdit in cells) {
                AccessBridgeField field;
                // An edit naming a column missing from the current schema stops the whole save,
                // because the exception reaches the rollback in SaveEdits.
                if (!fieldByName.TryGetValue(cellEdit.FieldName, out field)) {
                    throw new InvalidOperationException("Access field '" + cellEdit.FieldName + "' no longer exists.");
                }
                // Rules are rechecked against the fresh schema, so key, AutoNumber and otherwise
                // read-only columns, binary ones included, are refused even when the request lists
                // them.
                if (field.IsReadOnly || field.IsPrimaryKey || field.IsAutoIncrement) {
                    throw new InvalidOperationException("Access field '" + field.DisplayName + "' is read-only and cannot be changed.");
                }
                setSql.Add(QuoteIdentifier(field.Name) + " = ?");
            }
            var whereSql = new List<string>();
            var keyValues = new List<AccessBridgeNamedValue>();
            // Keys are ordered by column ordinal so a composite key always yields the same WHERE
            // clause order, which the key parameters below follow.
            foreach (var keyName in primaryKeys.OrderBy(name => fieldByName[name].Ordinal)) {
                var keyValue = (rowEdit.KeyValues ?? new List<AccessBridgeNamedValue>()).FirstOrDefault(item => string.Equals(item.Name, keyName, StringComparison.OrdinalIgnoreCase));
                // A null key is refused because key = ? never matches null, and the update would
                // only report zero rows as a conflict.
                if (keyValue == null || keyValue.IsNull || keyValue.Value == null) {
                    throw new InvalidOperationException("The primary-key value for '" + keyName + "' is missing.");
                }
                keyValues.Add(keyValue);
                whereSql.Add(QuoteIdentifier(keyName) + " = ?");
            }
            // Original nulls use IS NULL, since = ? never matches null; such cells add no
            // parameter below, which keeps the placeholder count equal to the parameter count.
            foreach (var cellEdit in cells) {
                whereSql.Add(cellEdit.OriginalIsNull
                    ? QuoteIdentifier(cellEdit.FieldName) + " IS NULL"
                    : QuoteIdentifier(cellEdit.FieldName) + " = ?");
            }
            var commandText = "UPDATE " + QuoteIdentifier(dataSetName)
                + " SET " + string.Join(", ", setSql.ToArray())
                + " WHERE " + string.Join(" AND ", whereSql.ToArray());
            using (var command = new OleDbCommand(commandText, connection, transaction)) {
                foreach (var cellEdit in cells) {
                    var field = fieldByName[cellEdit.FieldName];
                    // New values are converted with the FieldType and StorageType carried on the
                    // cell edit itself; the schema field decides only the parameter's OleDbType
                    // and size.
                    AddTypedParameter(command.Parameters, "@set", field, ToOleDbValue(cellEdit.NewValue, cellEdit.FieldType, cellEdit.StorageType, cellEdit.NewIsNull));
                }
                foreach (var keyValue in keyValues) {
                    var field = fieldByName[keyValue.Name];
                    // Keys arrive as strings and are parsed with the schema types, for example "7"
                    // on an Int32 key becomes the int 7.
                    AddTypedParameter(command.Parameters, "@key", field, ToOleDbValue(keyValue.Value, field.FieldType, field.StorageType, false));
                }
                foreach (var cellEdit in cells) {
                    // Skipped for null originals to mirror the IS NULL clauses built above; adding
                    // one here would shift every later positional parameter.
                    if (!cellEdit.OriginalIsNull) {
                        var field = fieldByName[cellEdit.FieldName];
                        AddTypedParameter(command.Parameters, "@original", field, ToOleDbValue(cellEdit.OriginalValue, field.FieldType, field.StorageType, false));
                    }
                }
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// WHERE 1 = 0 with SchemaOnly returns column metadata without rows; allowWrites is true,
        /// so editability depends only on the schema flags, the key set and the storage type.
        /// </summary>
        private static List<AccessBridgeField> ReadSchemaFields(OleDbConnection connection, string dataSetName, ISet<string> primaryKeys) {
            using (var command = new OleDbCommand("SELECT * FROM " + QuoteIdentifier(dataSetName) + " WHERE 1 = 0", connection))
            using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo)) {
                if (reader == null) { throw new InvalidOperationException("The Access table schema could not be read."); }
                return BuildEditableFields(reader, primaryKeys, true);
            }
        }

        /// <summary>
        /// Unlike BuildFields, names stay raw, not made unique, because the save path uses them as
        /// SQL identifiers and dictionary keys. A field is read-only when writes are not allowed,
        /// the provider says so, it is in the key set, it is AutoNumber, or its storage is Binary
        /// or Unknown. Missing schema values fall back to not auto-increment, not read-only, not
        /// long, nullable, provider type -1 and size 0.
        /// </summary>
        private static List<AccessBridgeField> BuildEditableFields(OleDbDataReader reader, ISet<string> primaryKeys, bool allowWrites) {
            var schemaTable = reader.GetSchemaTable();
            var fields = new List<AccessBridgeField>();
            for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++) {
                string rawName = reader.GetName(ordinal);
                Type fieldType = null;
                // A type the provider cannot report leaves fieldType null, which maps to Unknown
                // for both type strings, and Unknown storage makes the field read-only.
                try { fieldType = reader.GetFieldType(ordinal); } catch { }
                string storageType = GetStorageType(fieldType);
                string mappedType = MapFieldType(fieldType);
                bool isPrimaryKey = primaryKeys.Contains(rawName);
                bool isAutoIncrement = ReadSchemaBoolean(schemaTable, ordinal, "IsAutoIncrement", false);
                bool providerReadOnly = ReadSchemaBoolean(schemaTable, ordinal, "IsReadOnly", false);
                bool isLong = ReadSchemaBoolean(schemaTable, ordinal, "IsLong", false);
                // -1 makes ResolveOleDbType fall back to the storage type.
                int providerType = ReadSchemaInt32(schemaTable, ordinal, "ProviderType", -1);
                // 0 means AddTypedParameter sets no Size.
                int columnSize = ReadSchemaInt32(schemaTable, ordinal, "ColumnSize", 0);
                bool isBinary = string.Equals(storageType, "Binary", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(storageType, "Unknown", StringComparison.OrdinalIgnoreCase);
                fields.Add(new AccessBridgeField {
                    Name = rawName,
                    DisplayName = rawName,
                    FieldType = mappedType,
                    StorageType = storageType,
                    ProviderType = providerType,
                    ColumnSize = columnSize,
                    IsLong = isLong,
                    Ordinal = ordinal,
                    IsNullable = ReadSchemaBoolean(schemaTable, ordinal, "AllowDBNull", true),
                    IsPrimaryKey = isPrimaryKey,
                    IsAutoIncrement = isAutoIncrement,
                    IsReadOnly = !allowWrites || providerReadOnly || isPrimaryKey || isAutoIncrement || isBinary
                });
            }
            return fields;
        }

        /// <summary>
        /// Adds to the existing set instead of replacing it; rows whose IsKey is DBNull or not a
        /// boolean are skipped, and a schema lacking IsKey or ColumnName leaves the set unchanged.
        /// </summary>
        private static void AugmentPrimaryKeysFromReaderSchema(OleDbDataReader reader, ISet<string> primaryKeys) {
            var schemaTable = reader.GetSchemaTable();
            if (schemaTable == null || !schemaTable.Columns.Contains("IsKey") || !schemaTable.Columns.Contains("ColumnName")) {
                return;
            }
            foreach (DataRow row in schemaTable.Rows) {
                if (!(row["IsKey"] is bool) || !(bool)row["IsKey"]) { continue; }
                string columnName = Convert.ToString(row["ColumnName"], CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(columnName)) { primaryKeys.Add(columnName); }
            }
        }

        /// <summary>
        /// Restricts the Primary_Keys rowset by table name, the third restriction value; a table
        /// without a key, or a provider error, yields an empty case-insensitive set, which callers
        /// turn into read-only data or a save error.
        /// </summary>
        private static HashSet<string> ReadPrimaryKeyNames(OleDbConnection connection, string dataSetName) {
            var primaryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                var schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[] { null, null, dataSetName });
                if (schema == null || !schema.Columns.Contains("COLUMN_NAME")) { return primaryKeys; }
                foreach (DataRow row in schema.Rows) {
                    string columnName = Convert.ToString(row["COLUMN_NAME"], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(columnName)) { primaryKeys.Add(columnName); }
                }
            } catch (OleDbException) {
                // Empty set is handled as a read-only state with a clear message.
            }
            return primaryKeys;
        }

        /// <summary>
        /// Matches case-insensitively against the same filtered list shown to users, so system
        /// objects and unsupported types are never found; the Kind returned is Table, Query or
        /// Linked table.
        /// </summary>
        private static AccessBridgeDataSetInfo FindDataSet(OleDbConnection connection, string dataSetName) {
            var dataSet = ReadDataSets(connection).FirstOrDefault(item => string.Equals(item.Name, dataSetName, StringComparison.OrdinalIgnoreCase));
            if (dataSet == null) {
                throw new InvalidOperationException("The Access table or query '" + dataSetName + "' could not be found.");
            }
            return dataSet;
        }

        /// <summary>
        /// Checks in the same order as the editable flag: kind, then keys, then writable fields.
        /// For an editable table keyed on OrderId and LineNo, the text lists them by column ordinal
        /// as "composite primary key: OrderId, LineNo".
        /// </summary>
        private static string BuildEditabilityMessage(string kind, ISet<string> primaryKeys, IList<AccessBridgeField> fields, bool isEditable) {
            if (!string.Equals(kind, "Table", StringComparison.OrdinalIgnoreCase)) {
                return "Read-only: D7.3 writes only to base Access tables. Saved queries and linked tables are intentionally protected.";
            }
            if (primaryKeys.Count == 0) {
                return "Read-only: this Access table has no explicit primary key. Add a primary key in Access before editing it from TalviRen.";
            }
            if (!isEditable) { return "Read-only: the table has no supported writable fields."; }
            string keyText = string.Join(", ", fields.Where(field => field.IsPrimaryKey).OrderBy(field => field.Ordinal).Select(field => field.DisplayName).ToArray());
            string keyKind = primaryKeys.Count > 1 ? "composite primary key" : "primary key";
            return "Editable base table · " + keyKind + ": " + keyText + ". Primary-key/AutoNumber/binary fields remain read-only; Long Text is supported.";
        }

        /// <summary>
        /// Finer than MapFieldType: it keeps the exact numeric width so ToOleDbValue and
        /// ResolveOleDbType can pick matching parse and parameter types. Unsigned types share the
        /// signed name, e.g. uint gives Int32. Any other type, and null, is Unknown, which
        /// BuildEditableFields treats as read-only.
        /// </summary>
        private static string GetStorageType(Type fieldType) {
            if (fieldType == null) { return "Unknown"; }
            var underlying = Nullable.GetUnderlyingType(fieldType) ?? fieldType;
            if (underlying == typeof(byte[])) { return "Binary"; }
            if (underlying == typeof(Guid)) { return "Guid"; }
            if (underlying == typeof(string) || underlying == typeof(char)) { return "String"; }
            if (underlying == typeof(bool)) { return "Boolean"; }
            if (underlying == typeof(DateTime) || underlying == typeof(DateTimeOffset)) { return "DateTime"; }
            if (underlying == typeof(byte) || underlying == typeof(sbyte)) { return "Byte"; }
            if (underlying == typeof(short) || underlying == typeof(ushort)) { return "Int16"; }
            if (underlying == typeof(int) || underlying == typeof(uint)) { return "Int32"; }
            if (underlying == typeof(long) || underlying == typeof(ulong)) { return "Int64"; }
            if (underlying == typeof(decimal)) { return "Decimal"; }
            if (underlying == typeof(double)) { return "Double"; }
            if (underlying == typeof(float)) { return "Single"; }
            return "Unknown";
        }

        /// <summary>
        /// Inverse of ConvertReaderValue: the storage type picks the Guid or numeric parse, all
        /// with the invariant culture, and only when none matches does the coarse field type handle
        /// booleans and dates; anything else stays a string. Parse failures throw and abort the
        /// whole save. For example "1.5" with storage Double gives 1.5 on any locale, while "300"
        /// with storage Byte overflows.
        /// </summary>
        private static object ToOleDbValue(string canonicalValue, string fieldType, string storageType, bool isNull) {
            if (isNull || canonicalValue == null) { return DBNull.Value; }
            switch (storageType) {
                case "Guid": return Guid.Parse(canonicalValue);
                case "Byte": return byte.Parse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case "Int16": return short.Parse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case "Int32": return int.Parse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case "Int64": return long.Parse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
                case "Single": return float.Parse(canonicalValue, NumberStyles.Float, CultureInfo.InvariantCulture);
                case "Double": return double.Parse(canonicalValue, NumberStyles.Float, CultureInfo.InvariantCulture);
                case "Decimal": return decimal.Parse(canonicalValue, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (string.Equals(fieldType, "Boolean", StringComparison.OrdinalIgnoreCase)) { return bool.Parse(canonicalValue); }
            if (string.Equals(fieldType, "DateTime", StringComparison.OrdinalIgnoreCase)) {
                // RoundtripKind accepts the "O" format that ConvertReaderValue writes and keeps
                // the DateTime kind it records.
                return DateTime.Parse(canonicalValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            // Text and other string columns keep the exact characters, with no trimming.
            return canonicalValue;
        }

        /// <summary>
        /// Returns the first connection that opens, already open; the caller owns and disposes it.
        /// OleDb and InvalidOperation failures are collected per provider and the next one is
        /// tried; any other exception disposes the connection and propagates. When all fail, the
        /// message names a missing provider, a password problem, or a general open failure,
        /// followed by each provider's own error text.
        /// </summary>
        private static OleDbConnection OpenConnection(string filePath, out string providerName) {
            // Access ACE providers are registered per bitness; the newer provider
            // is tried first, then the 12.0 provider.
            var failures = new List<string>();
            int notRegisteredCount = 0;
            foreach (var candidateProvider in ProviderCandidates) {
                // A new connection per candidate, disposed on failure, so a failed attempt is not
                // kept open.
                var connection = new OleDbConnection(BuildConnectionString(candidateProvider, filePath));
                try {
                    connection.Open();
                    providerName = candidateProvider;
                    return connection;
                } catch (Exception exception) when (exception is OleDbException || exception is InvalidOperationException) {
                    failures.Add(candidateProvider + ": " + exception.Message);
                    if (IsProviderNotRegistered(exception)) { notRegisteredCount++; }
                    connection.Dispose();
                } catch {
                    connection.Dispose();
                    throw;
                }
            }
            // Registration is checked before the password hint, so when every provider is missing
            // the password message is never shown.
            bool passwordLooksRequired = failures.Any(failure => failure.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0);
            string message;
            if (notRegisteredCount == ProviderCandidates.Length) {
                message = "The 32-bit Access compatibility bridge could not open the database because no compatible 32-bit Microsoft ACE OLE DB provider is registered.";
            } else if (passwordLooksRequired) {
                message = "The Access database appears to require a password, or the supplied password is not valid. Re-open Connect Access Data, enter the database password, and retry.";
            } else {
                message = "The 32-bit Access compatibility bridge found Microsoft ACE, but the database could not be opened.";
            }
            throw new InvalidOperationException(message + "\r\n\r\n" + string.Join("\r\n", failures.ToArray()));
        }

        /// <summary>
        /// Walks the InnerException chain, so a wrapped registration error still counts; it matches
        /// either the HResult or fixed message fragments, which are compared as English text.
        /// </summary>
        private static bool IsProviderNotRegistered(Exception exception) {
            for (var current = exception; current != null; current = current.InnerException) {
                if (current.HResult == unchecked((int)0x80040154) // REGDB_E_CLASSNOTREG
                    || current.Message.IndexOf("provider is not registered", StringComparison.OrdinalIgnoreCase) >= 0
                    || current.Message.IndexOf("not registered on the local machine", StringComparison.OrdinalIgnoreCase) >= 0
                    || current.Message.IndexOf("class not registered", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The builder quotes values that contain semicolons or quotes, so the path and password
        /// cannot split the connection string; PersistSecurityInfo false keeps the password out of
        /// the connection string reported once the connection is open.
        /// </summary>
        private static string BuildConnectionString(string provider, string filePath) {
            var builder = new OleDbConnectionStringBuilder();
            builder.Provider = provider;
            builder.DataSource = filePath;
            builder.PersistSecurityInfo = false;
            if (!string.IsNullOrEmpty(DatabasePassword)) { builder["Jet OLEDB:Database Password"] = DatabasePassword; }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Reads the provider's Tables schema, drops blank names, MSys and ~ objects and
        /// unsupported types, and maps TABLE to Table, VIEW to Query and LINK types to Linked
        /// table. For duplicate names the first row the provider returned wins, Kind included.
        /// Sorting by Kind puts linked tables first, then queries, then tables, each alphabetical
        /// by name.
        /// </summary>
        private static List<AccessBridgeDataSetInfo> ReadDataSets(OleDbConnection connection) {
            var schema = connection.GetSchema("Tables");
            var items = new List<AccessBridgeDataSetInfo>();
            foreach (DataRow row in schema.Rows) {
                var name = Convert.ToString(row["TABLE_NAME"], CultureInfo.InvariantCulture) ?? string.Empty;
                var type = Convert.ToString(row["TABLE_TYPE"], CultureInfo.InvariantCulture) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name) || IsSystemObject(name) || !IsSupportedTableType(type)) { continue; }
                items.Add(new AccessBridgeDataSetInfo { Name = name, Kind = GetDataSetKind(type) });
            }
            // Data sets are case-insensitive identifiers, so collapse duplicates before display.
            return items
                .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.Kind, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Same lookup as FindDataSet but with its own messages, and a blank name is refused before
        /// the schema is read.
        /// </summary>
        private static void EnsureDataSetExists(OleDbConnection connection, string dataSetName) {
            if (string.IsNullOrWhiteSpace(dataSetName)) { throw new InvalidOperationException("Choose an Access table or saved query."); }
            bool exists = ReadDataSets(connection).Any(item => string.Equals(item.Name, dataSetName, StringComparison.OrdinalIgnoreCase));
            if (!exists) { throw new InvalidOperationException("The Access table or query '" + dataSetName + "' could not be found. It may have been renamed or removed."); }
        }

        /// <summary>
        /// Produces read-only descriptions for preview and merge reads; names are trimmed and made
        /// unique so the caller can key columns by name. For example two columns named Name become
        /// Name and Name_2, and a blank third column becomes Field3.
        /// </summary>
        private static List<AccessBridgeField> BuildFields(OleDbDataReader reader) {
            var schemaTable = reader.GetSchemaTable();
            var fields = new List<AccessBridgeField>();
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++) {
                string rawName = reader.GetName(ordinal);
                string uniqueName = CreateUniqueFieldName(rawName, ordinal, usedNames);
                Type fieldType = null;
                try { fieldType = reader.GetFieldType(ordinal); } catch { }
                bool isNullable = ReadSchemaBoolean(schemaTable, ordinal, "AllowDBNull", true);
                fields.Add(new AccessBridgeField {
                    Name = uniqueName,
                    DisplayName = uniqueName,
                    FieldType = MapFieldType(fieldType),
                    StorageType = GetStorageType(fieldType),
                    Ordinal = ordinal,
                    IsNullable = isNullable,
                    IsReadOnly = true
                });
            }
            return fields;
        }

        /// <summary>
        /// The cap check runs after Read succeeds, so exactly maximumRows rows are kept and the
        /// stop or error happens only when a further row exists. Values are taken by position i, so
        /// fields must be in reader ordinal order, as both field builders produce them.
        /// </summary>
        private static List<AccessBridgeRow> ReadRows(OleDbDataReader reader, IList<AccessBridgeField> fields, int maximumRows, bool throwWhenLimitExceeded) {
            var rows = new List<AccessBridgeRow>();
            while (reader.Read()) {
                if (rows.Count >= maximumRows) {
                    if (throwWhenLimitExceeded) {
                        throw new InvalidOperationException("The Access data source contains more than " + maximumRows.ToString("N0", CultureInfo.InvariantCulture) + " records. Reduce the table/query size before connecting it to this label.");
                    }
                    break;
                }
                var row = new AccessBridgeRow();
                for (int i = 0; i < fields.Count; i++) {
                    // Null is flagged apart from the value so an empty string and a database null
                    // stay distinct.
                    bool isNull = reader.IsDBNull(i);
                    row.Values.Add(new AccessBridgeValue {
                        IsNull = isNull,
                        Value = isNull ? null : ConvertReaderValue(reader, i, fields[i].FieldType, fields[i].StorageType)
                    });
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Produces the canonical strings ToOleDbValue parses back: Guids in D format, floating
        /// values with R so they round-trip, dates in O format, booleans as True or False,
        /// everything else through the invariant culture. Binary values come back as an empty
        /// string instead of their bytes; such columns are always read-only.
        /// </summary>
        private static string ConvertReaderValue(OleDbDataReader reader, int ordinal, string fieldType, string storageType) {
            object value = reader.GetValue(ordinal);
            if (value is byte[]) { return string.Empty; }
            if (string.Equals(storageType, "Guid", StringComparison.OrdinalIgnoreCase) && value is Guid) {
                return ((Guid)value).ToString("D");
            }
            if (string.Equals(storageType, "Double", StringComparison.OrdinalIgnoreCase) && value is double) {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (string.Equals(storageType, "Single", StringComparison.OrdinalIgnoreCase) && value is float) {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (string.Equals(fieldType, "DateTime", StringComparison.OrdinalIgnoreCase) && value is DateTime) {
                return ((DateTime)value).ToString("O", CultureInfo.InvariantCulture);
            }
            if (string.Equals(fieldType, "Boolean", StringComparison.OrdinalIgnoreCase) && value is bool) {
                return ((bool)value) ? bool.TrueString : bool.FalseString;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Coarse type for the client: Boolean, DateTime, Integer, Decimal (float and double
        /// included) or Text; Guid, string and binary types map to Text, and null maps to Unknown.
        /// </summary>
        private static string MapFieldType(Type fieldType) {
            if (fieldType == null) { return "Unknown"; }
            var underlyingType = Nullable.GetUnderlyingType(fieldType) ?? fieldType;
            if (underlyingType == typeof(bool)) { return "Boolean"; }
            if (underlyingType == typeof(DateTime) || underlyingType == typeof(DateTimeOffset)) { return "DateTime"; }
            if (underlyingType == typeof(byte) || underlyingType == typeof(sbyte) || underlyingType == typeof(short) ||
                underlyingType == typeof(ushort) || underlyingType == typeof(int) || underlyingType == typeof(uint) ||
                underlyingType == typeof(long) || underlyingType == typeof(ulong)) { return "Integer"; }
            if (underlyingType == typeof(decimal) || underlyingType == typeof(double) || underlyingType == typeof(float)) { return "Decimal"; }
            return "Text";
        }

        /// <summary>
        /// Indexes schema rows by ordinal, relying on one row per column in ordinal order; a
        /// missing table, row or column, or a DBNull or non-boolean value, gives the default.
        /// </summary>
        private static bool ReadSchemaBoolean(DataTable schemaTable, int ordinal, string columnName, bool defaultValue) {
            if (schemaTable == null || ordinal < 0 || ordinal >= schemaTable.Rows.Count || !schemaTable.Columns.Contains(columnName)) { return defaultValue; }
            object value = schemaTable.Rows[ordinal][columnName];
            return value is bool ? (bool)value : defaultValue;
        }

        /// <summary>
        /// Converts through long and clamps to the int range, e.g. 2147483648 becomes int.MaxValue;
        /// DBNull or an unconvertible value gives the default.
        /// </summary>
        private static int ReadSchemaInt32(DataTable schemaTable, int ordinal, string columnName, int defaultValue) {
            if (schemaTable == null || ordinal < 0 || ordinal >= schemaTable.Rows.Count || !schemaTable.Columns.Contains(columnName)) { return defaultValue; }
            object value = schemaTable.Rows[ordinal][columnName];
            if (value == null || value == DBNull.Value) { return defaultValue; }
            try {
                long number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                if (number > int.MaxValue) { return int.MaxValue; }
                if (number < int.MinValue) { return int.MinValue; }
                return (int)number;
            } catch {
                return defaultValue;
            }
        }

        /// <summary>
        /// The name is only a label, since OLE DB binds by position; Size is set only for character
        /// and binary types with a known size and never for long fields, so Long Text gets no
        /// length limit from the schema.
        /// </summary>
        private static void AddTypedParameter(OleDbParameterCollection parameters, string name, AccessBridgeField field, object value) {
            var parameterType = ResolveOleDbType(field);
            var parameter = new OleDbParameter(name, parameterType);
            if (field.ColumnSize > 0 && !field.IsLong && IsSizedParameterType(parameterType)) {
                parameter.Size = field.ColumnSize;
            }
            parameter.Value = value == null ? DBNull.Value : value;
            parameters.Add(parameter);
        }

        /// <summary>
        /// Prefers the provider's own type code from the schema when it is a defined OleDbType
        /// value; otherwise maps the storage type, with String picking the long or short
        /// wide-character type by IsLong.
        /// </summary>
        private static OleDbType ResolveOleDbType(AccessBridgeField field) {
            if (field.ProviderType >= 0 && Enum.IsDefined(typeof(OleDbType), field.ProviderType)) {
                return (OleDbType)field.ProviderType;
            }
            switch (field.StorageType) {
                case "Guid": return OleDbType.Guid;
                case "Byte": return OleDbType.UnsignedTinyInt;
                case "Int16": return OleDbType.SmallInt;
                case "Int32": return OleDbType.Integer;
                case "Int64": return OleDbType.BigInt;
                case "Single": return OleDbType.Single;
                case "Double": return OleDbType.Double;
                case "Decimal": return OleDbType.Decimal;
                case "Boolean": return OleDbType.Boolean;
                case "DateTime": return OleDbType.DBTimeStamp;
                case "Binary": return OleDbType.LongVarBinary;
                case "String": return field.IsLong ? OleDbType.LongVarWChar : OleDbType.VarWChar;
                default: return OleDbType.VarWChar;
            }
        }

        private static bool IsSizedParameterType(OleDbType type) {
            return type == OleDbType.Char || type == OleDbType.VarChar || type == OleDbType.WChar || type == OleDbType.VarWChar || type == OleDbType.Binary || type == OleDbType.VarBinary;
        }

        /// <summary>
        /// usedNames is case-insensitive, so "ID" and "id" collide; suffixes start at 2 and count
        /// up until Add succeeds, which also records the chosen name.
        /// </summary>
        private static string CreateUniqueFieldName(string rawName, int ordinal, ISet<string> usedNames) {
            string baseName = string.IsNullOrWhiteSpace(rawName) ? "Field" + (ordinal + 1).ToString(CultureInfo.InvariantCulture) : rawName.Trim();
            string candidate = baseName;
            int suffix = 2;
            while (!usedNames.Add(candidate)) {
                candidate = baseName + "_" + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// Compared case-insensitively; any other table type is left out of the list.
        /// </summary>
        private static bool IsSupportedTableType(string tableType) {
            return tableType.Equals("TABLE", StringComparison.OrdinalIgnoreCase) ||
                   tableType.Equals("VIEW", StringComparison.OrdinalIgnoreCase) ||
                   tableType.Equals("LINK", StringComparison.OrdinalIgnoreCase) ||
                   tableType.Equals("LINK TABLE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only given types that IsSupportedTableType accepted, so anything not VIEW or
        /// LINK-prefixed is TABLE.
        /// </summary>
        private static string GetDataSetKind(string tableType) {
            if (tableType.Equals("VIEW", StringComparison.OrdinalIgnoreCase)) { return "Query"; }
            if (tableType.StartsWith("LINK", StringComparison.OrdinalIgnoreCase)) { return "Linked table"; }
            return "Table";
        }

        /// <summary>
        /// Hides Access system and temporary objects by name prefix, whatever type the provider
        /// reports for them.
        /// </summary>
        private static bool IsSystemObject(string name) {
            return name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase) || name.StartsWith("~", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps the name in square brackets and doubles any closing bracket, so A]B becomes
        /// [A]]B].
        /// </summary>
        private static string QuoteIdentifier(string identifier) {
            return "[" + identifier.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// The full path is used only for the existence and extension checks; callers keep using
        /// the path as given. Only .accdb and .mdb pass, compared case-insensitively.
        /// </summary>
        private static void ValidateFilePath(string filePath) {
            if (string.IsNullOrWhiteSpace(filePath)) { throw new ArgumentException("Choose a Microsoft Access database file.", "filePath"); }
            var fullPath = Path.GetFullPath(filePath);
            if (!File.Exists(fullPath)) { throw new FileNotFoundException("The Microsoft Access database file could not be found.", fullPath); }
            var extension = Path.GetExtension(fullPath);
            if (!extension.Equals(".accdb", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".mdb", StringComparison.OrdinalIgnoreCase)) {
                throw new NotSupportedException("D7.3 supports Microsoft Access .accdb and .mdb files.");
            }
        }
    }
}
