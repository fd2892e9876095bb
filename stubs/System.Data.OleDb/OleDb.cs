/*
 * Stand-in for the System.Data.OleDb package and the Microsoft ACE OLE DB provider, which are
 * Windows-only (the package throws PlatformNotSupportedException elsewhere). It declares only the
 * members that 001_TalviRenAccessBridge and the App's Access services call, and does the real work
 * through Microsoft.Data.Sqlite: here an .accdb/.mdb file is a SQLite database. The Access SQL the
 * code sends is translated where SQLite differs (SELECT TOP n, positional ? parameters, [bracket]
 * quoting); tables and views are listed with their kinds; reader schemas carry the Access column
 * types declared in the DDL (TEXT(n), MEMO, LONG, COUNTER, YESNO, DATETIME, CURRENCY, ...) with
 * their OleDbType codes, sizes and key, AutoNumber and read-only flags. Only the ACE providers
 * count as registered. Database passwords are not checked.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>The provider type codes, with the real OLE DB values.</summary>
    public enum OleDbType
    {
        SmallInt = 2,
        Integer = 3,
        Single = 4,
        Double = 5,
        Currency = 6,
        Date = 7,
        Boolean = 11,
        Decimal = 14,
        UnsignedTinyInt = 17,
        BigInt = 20,
        Guid = 72,
        Binary = 128,
        Char = 129,
        WChar = 130,
        Numeric = 131,
        DBTimeStamp = 135,
        VarChar = 200,
        VarWChar = 202,
        LongVarWChar = 203,
        VarBinary = 204,
        LongVarBinary = 205
    }

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Primary_Keys = new("c8b522c5-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbException : DbException
    {
        internal OleDbException(string message, Exception? innerException)
            : base(message, innerException)
        {
            HResult = unchecked((int)0x80004005);
        }
    }

    public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Provider
        {
            get => TryGetValue("Provider", out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
            set => this["Provider"] = value;
        }

        public string DataSource
        {
            get => TryGetValue("Data Source", out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
            set => this["Data Source"] = value;
        }

        public bool PersistSecurityInfo
        {
            get => TryGetValue("Persist Security Info", out var value) && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            set => this["Persist Security Info"] = value;
        }
    }

    /// <summary>
    /// Unlike the real OleDbConnection, which derives from DbConnection, this class is only
    /// IDisposable. It has no State, Close or ConnectionString members, so it can't be passed where
    /// a DbConnection or IDbConnection is expected.
    /// </summary>
    public sealed class OleDbConnection : IDisposable
    {
        private static readonly string[] RegisteredProviders = ["Microsoft.ACE.OLEDB.16.0", "Microsoft.ACE.OLEDB.12.0"];
        private readonly string _connectionString;

        public OleDbConnection(string connectionString)
        {
            _connectionString = connectionString ?? string.Empty;
        }

        internal SqliteConnection? Sqlite { get; private set; }

        public void Open()
        {
            // Calling Open a second time opens a new SQLite connection and replaces Sqlite. The
            // real OleDbConnection throws InvalidOperationException when the connection is already
            // open.
            var builder = new OleDbConnectionStringBuilder { ConnectionString = _connectionString };
            if (!RegisteredProviders.Contains(builder.Provider, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The '{builder.Provider}' provider is not registered on the local machine.");
            }

            if (!File.Exists(builder.DataSource))
            {
                throw new OleDbException($"Could not find file '{builder.DataSource}'.", null);
            }

            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = builder.DataSource,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            }.ToString());
            try
            {
                connection.Open();
                using var probe = connection.CreateCommand();
                probe.CommandText = "SELECT count(*) FROM sqlite_master";
                probe.ExecuteScalar();
            }
            catch (SqliteException exception)
            {
                connection.Dispose();
                throw new OleDbException($"Unrecognized database format '{builder.DataSource}'.", exception);
            }

            Sqlite = connection;
        }

        /// <summary>Only the "Tables" collection: TABLE_NAME and TABLE_TYPE (TABLE, VIEW, SYSTEM TABLE).</summary>
        public DataTable GetSchema(string collectionName)
        {
            if (!string.Equals(collectionName, "Tables", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"The requested collection ({collectionName}) is not defined.");
            }

            // The real Tables collection also has TABLE_CATALOG, TABLE_SCHEMA, TABLE_GUID,
            // DESCRIPTION, TABLE_PROPID, DATE_CREATED and DATE_MODIFIED. Reading any of those by
            // name from this table throws ArgumentException.
            var table = new DataTable("Tables");
            table.Columns.Add("TABLE_NAME", typeof(string));
            table.Columns.Add("TABLE_TYPE", typeof(string));
            using var command = OpenSqlite().CreateCommand();
            command.CommandText = "SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') ORDER BY name";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var name = reader.GetString(0);
                var type = name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)
                    ? "SYSTEM TABLE"
                    : reader.GetString(1) == "view" ? "VIEW" : "TABLE";
                table.Rows.Add(name, type);
            }

            return table;
        }

        /// <summary>Only Primary_Keys, restricted by the table name (third restriction): TABLE_NAME, COLUMN_NAME in key order.</summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object?[]? restrictions)
        {
            if (schema != OleDbSchemaGuid.Primary_Keys)
            {
                throw new ArgumentException("The schema rowset is not supported.", nameof(schema));
            }

            // The real Primary_Keys rowset also carries TABLE_CATALOG, TABLE_SCHEMA, COLUMN_GUID,
            // COLUMN_PROPID, ORDINAL and PK_NAME. Here only key order, through the ORDER BY on
            // p.pk, stands in for ORDINAL.
            var table = new DataTable("Primary_Keys");
            table.Columns.Add("TABLE_NAME", typeof(string));
            table.Columns.Add("COLUMN_NAME", typeof(string));
            using var command = OpenSqlite().CreateCommand();
            command.CommandText = "SELECT m.name, p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p " +
                                  "WHERE m.type = 'table' AND p.pk > 0 AND (@table IS NULL OR m.name = @table COLLATE NOCASE) ORDER BY m.name, p.pk";
            var tableName = restrictions is { Length: > 2 } ? restrictions[2] : null;
            command.Parameters.AddWithValue("@table", tableName ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                table.Rows.Add(reader.GetString(0), reader.GetString(1));
            }

            return table;
        }

        public OleDbTransaction BeginTransaction() => new(OpenSqlite().BeginTransaction());

        internal SqliteConnection OpenSqlite()
            => Sqlite ?? throw new InvalidOperationException("The connection is not open.");

        public void Dispose()
        {
            Sqlite?.Dispose();
            Sqlite = null;
        }
    }

    public sealed class OleDbTransaction : IDisposable
    {
        internal OleDbTransaction(SqliteTransaction transaction)
        {
            Sqlite = transaction;
        }

        internal SqliteTransaction Sqlite { get; }

        public void Commit() => Sqlite.Commit();

        public void Rollback() => Sqlite.Rollback();

        public void Dispose() => Sqlite.Dispose();
    }

    /// <summary>Bound by position, as OLE DB binds ? placeholders; SQLite takes the value's own type.</summary>
    public sealed class OleDbParameter
    {
        /// <summary>
        /// Both arguments are discarded here. The real OleDbParameter keeps them as ParameterName
        /// and OleDbType and converts Value to that type when binding, while here the value goes to
        /// SQLite as it is.
        /// </summary>
        public OleDbParameter(string name, OleDbType dataType)
        {
        }

        public int Size { get; set; }

        public object? Value { get; set; }
    }

    public sealed class OleDbParameterCollection
    {
        internal List<OleDbParameter> Items { get; } = [];

        public OleDbParameter Add(OleDbParameter value)
        {
            Items.Add(value);
            return value;
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private static readonly Regex TopClause = new(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly string _commandText;
        private readonly OleDbConnection _connection;
        private readonly OleDbTransaction? _transaction;

        public OleDbCommand(string cmdText, OleDbConnection connection)
            : this(cmdText, connection, null)
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction? transaction)
        {
            _commandText = cmdText;
            _connection = connection;
            _transaction = transaction;
        }

        public OleDbParameterCollection Parameters { get; } = new();

        public OleDbDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

        /// <summary>KeyInfo needs nothing extra (the schema always carries keys); SchemaOnly returns no rows.</summary>
        public OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            var command = CreateSqliteCommand();
            try
            {
                return new OleDbDataReader(command, command.ExecuteReader(), (behavior & CommandBehavior.SchemaOnly) != 0);
            }
            catch (SqliteException exception)
            {
                command.Dispose();
                throw new OleDbException(exception.Message, exception);
            }
        }

        public int ExecuteNonQuery()
        {
            using var command = CreateSqliteCommand();
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (SqliteException exception)
            {
                throw new OleDbException(exception.Message, exception);
            }
        }

        /// <summary>
        /// The empty body holds nothing back. ExecuteNonQuery disposes its own SqliteCommand, and
        /// ExecuteReader hands its command to the reader, which disposes it.
        /// </summary>
        public void Dispose()
        {
        }

        private SqliteCommand CreateSqliteCommand()
        {
            var command = _connection.OpenSqlite().CreateCommand();
            command.Transaction = _transaction?.Sqlite;
            command.CommandText = TranslateSql(_commandText);
            for (var index = 0; index < Parameters.Items.Count; index++)
            {
                var value = Parameters.Items[index].Value ?? DBNull.Value;
                // A Guid is bound as its hyphenated "D" text. A real Access GUID column would take
                // the value as a GUID instead.
                command.Parameters.AddWithValue("@p" + index.ToString(CultureInfo.InvariantCulture), value is Guid guid ? guid.ToString("D") : value);
            }

            return command;
        }

        /// <summary>
        /// SELECT TOP n ... becomes SELECT ... LIMIT n; outside string literals each ? becomes
        /// @p0, @p1, ... in order and [a]]b] becomes "a]b".
        /// </summary>
        internal static string TranslateSql(string sql)
        {
            // The real provider passes the text to ACE unchanged, and only this stub rewrites it.
            // For example, SELECT TOP 5 [Name] FROM [Labels] WHERE Id = ? first matches the regex
            // with 5 and the rest. It becomes SELECT [Name] FROM [Labels] WHERE Id = ? LIMIT 5,
            // and the loop below then turns that into SELECT "Name" FROM "Labels" WHERE Id = @p0
            // LIMIT 5. Only a TOP at the very start of the statement is rewritten.
            var top = TopClause.Match(sql);
            if (top.Success)
            {
                sql = "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
            }

            var text = new StringBuilder(sql.Length + 16);
            var parameterIndex = 0;
            for (var i = 0; i < sql.Length; i++)
            {
                var c = sql[i];
                if (c == '\'')
                {
                    var end = i + 1;
                    while (end < sql.Length && !(sql[end] == '\'' && (end + 1 >= sql.Length || sql[end + 1] != '\'')))
                    {
                        end += sql[end] == '\'' ? 2 : 1;
                    }

                    end = Math.Min(end, sql.Length - 1);
                    text.Append(sql, i, end - i + 1);
                    i = end;
                }
                else if (c == '[')
                {
                    var name = new StringBuilder();
                    for (i++; i < sql.Length && !(sql[i] == ']' && (i + 1 >= sql.Length || sql[i + 1] != ']')); i++)
                    {
                        name.Append(sql[i]);
                        if (sql[i] == ']')
                        {
                            i++;
                        }
                    }

                    text.Append('"').Append(name.Replace("\"", "\"\"")).Append('"');
                }
                else if (c == '?')
                {
                    text.Append("@p").Append(parameterIndex++);
                }
                else
                {
                    text.Append(c);
                }
            }

            return text.ToString();
        }
    }

    public sealed class OleDbDataReader : IDisposable
    {
        private readonly SqliteCommand _command;
        private readonly SqliteDataReader _reader;
        private readonly bool _schemaOnly;
        private DataTable? _schemaTable;
        private AccessColumn[]? _columns;

        internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader, bool schemaOnly)
        {
            _command = command;
            _reader = reader;
            _schemaOnly = schemaOnly;
        }

        public int FieldCount => _reader.FieldCount;

        public string GetName(int ordinal) => _reader.GetName(ordinal);

        public Type GetFieldType(int ordinal) => Columns[ordinal].ClrType;

        /// <summary>
        /// With SchemaOnly no row is read, which matches the real reader. The SQLite statement
        /// still runs in ExecuteReader, though, so a statement with side effects still has them.
        /// </summary>
        public bool Read() => !_schemaOnly && _reader.Read();

        public bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);

        public object GetValue(int ordinal)
        {
            if (_reader.IsDBNull(ordinal))
            {
                return DBNull.Value;
            }

            var type = Columns[ordinal].ClrType;
            if (type == typeof(int)) return _reader.GetInt32(ordinal);
            if (type == typeof(short)) return _reader.GetInt16(ordinal);
            if (type == typeof(byte)) return _reader.GetByte(ordinal);
            if (type == typeof(long)) return _reader.GetInt64(ordinal);
            if (type == typeof(double)) return _reader.GetDouble(ordinal);
            if (type == typeof(float)) return _reader.GetFloat(ordinal);
            if (type == typeof(decimal)) return _reader.GetDecimal(ordinal);
            if (type == typeof(bool)) return _reader.GetBoolean(ordinal);
            if (type == typeof(DateTime)) return _reader.GetDateTime(ordinal);
            if (type == typeof(Guid)) return _reader.GetGuid(ordinal);
            if (type == typeof(byte[])) return _reader.GetFieldValue<byte[]>(ordinal);
            return _reader.GetString(ordinal);
        }

        /// <summary>
        /// SQLite's schema rows with the Access type filled in: DataType, ProviderType,
        /// ColumnSize, IsLong, IsAutoIncrement (COUNTER too) and IsReadOnly (expressions).
        /// </summary>
        public DataTable GetSchemaTable()
        {
            if (_schemaTable is not null)
            {
                return _schemaTable;
            }

            var schema = SqliteSchema;
            if (!schema.Columns.Contains("ProviderType")) schema.Columns.Add("ProviderType", typeof(int));
            if (!schema.Columns.Contains("IsReadOnly")) schema.Columns.Add("IsReadOnly", typeof(bool));
            foreach (var name in new[] { "DataType", "ColumnSize", "IsLong", "IsAutoIncrement" })
            {
                schema.Columns[name]!.ReadOnly = false;
            }

            for (var ordinal = 0; ordinal < schema.Rows.Count; ordinal++)
            {
                var row = schema.Rows[ordinal];
                var column = Columns[ordinal];
                row["DataType"] = column.ClrType;
                row["ProviderType"] = (int)column.ProviderType;
                row["ColumnSize"] = column.Size;
                row["IsLong"] = column.IsLong;
                row["IsAutoIncrement"] = column.IsAutoIncrement || row["IsAutoIncrement"] is true;
                row["IsReadOnly"] = row["IsExpression"] is true || row["BaseColumnName"] is DBNull;
            }

            return _schemaTable = schema;
        }

        public void Dispose()
        {
            _reader.Dispose();
            _command.Dispose();
        }

        private DataTable? _sqliteSchema;

        private DataTable SqliteSchema => _sqliteSchema ??= _reader.GetSchemaTable();

        private AccessColumn[] Columns => _columns ??= ReadColumns();

        private AccessColumn[] ReadColumns()
        {
            var columns = new AccessColumn[_reader.FieldCount];
            for (var ordinal = 0; ordinal < columns.Length; ordinal++)
            {
                var row = SqliteSchema.Rows[ordinal];
                var declared = ReadDeclaredType(row["BaseTableName"] as string, row["BaseColumnName"] as string);
                columns[ordinal] = AccessColumn.FromDeclaredType(declared) ?? AccessColumn.FromSqliteType(SafeSqliteFieldType(ordinal));
            }

            return columns;
        }

        private string? ReadDeclaredType(string? table, string? column)
        {
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(column))
            {
                return null;
            }

            using var command = _command.Connection!.CreateCommand();
            command.Transaction = _command.Transaction;
            command.CommandText = "SELECT type FROM pragma_table_info(@table) WHERE name = @column COLLATE NOCASE";
            command.Parameters.AddWithValue("@table", table);
            command.Parameters.AddWithValue("@column", column);
            return command.ExecuteScalar() as string;
        }

        private Type? SafeSqliteFieldType(int ordinal)
        {
            try
            {
                return _reader.GetFieldType(ordinal);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    /// <summary>The CLR type, provider type and size that ACE reports for an Access column type.</summary>
    internal sealed record AccessColumn(Type ClrType, OleDbType ProviderType, int Size, bool IsLong = false, bool IsAutoIncrement = false)
    {
        private const int LongSize = 536870910;

        public static AccessColumn? FromDeclaredType(string? declaredType)
        {
            if (string.IsNullOrWhiteSpace(declaredType))
            {
                return null;
            }

            var text = declaredType.Trim().ToUpperInvariant();
            var open = text.IndexOf('(');
            var name = (open < 0 ? text : text[..open]).Trim();
            int? size = open >= 0 && int.TryParse(text[(open + 1)..].TrimEnd(')', ' ').Split(',')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
            return name switch
            {
                "COUNTER" or "AUTOINCREMENT" or "IDENTITY" => new(typeof(int), OleDbType.Integer, 4, IsAutoIncrement: true),
                "LONG" or "INTEGER" or "INT" or "INT4" => new(typeof(int), OleDbType.Integer, 4),
                "SHORT" or "SMALLINT" or "INT2" => new(typeof(short), OleDbType.SmallInt, 2),
                "BYTE" or "TINYINT" => new(typeof(byte), OleDbType.UnsignedTinyInt, 1),
                "BIGINT" => new(typeof(long), OleDbType.BigInt, 8),
                "SINGLE" or "FLOAT4" => new(typeof(float), OleDbType.Single, 4),
                "DOUBLE" or "FLOAT" or "FLOAT8" or "REAL" or "NUMBER" => new(typeof(double), OleDbType.Double, 8),
                "CURRENCY" or "MONEY" => new(typeof(decimal), OleDbType.Currency, 8),
                "DECIMAL" or "NUMERIC" or "DEC" => new(typeof(decimal), OleDbType.Numeric, 16),
                "YESNO" or "BIT" or "BOOLEAN" or "LOGICAL" => new(typeof(bool), OleDbType.Boolean, 2),
                "DATETIME" or "DATE" or "TIME" or "TIMESTAMP" => new(typeof(DateTime), OleDbType.Date, 8),
                "GUID" or "UNIQUEIDENTIFIER" => new(typeof(Guid), OleDbType.Guid, 16),
                "TEXT" or "CHAR" or "VARCHAR" or "NVARCHAR" or "NCHAR" or "ALPHANUMERIC" or "STRING" => new(typeof(string), OleDbType.WChar, size ?? 255),
                "MEMO" or "LONGTEXT" or "LONGCHAR" or "NOTE" or "NTEXT" or "CLOB" => new(typeof(string), OleDbType.WChar, LongSize, IsLong: true),
                "OLEOBJECT" or "LONGBINARY" or "GENERAL" or "IMAGE" or "BLOB" => new(typeof(byte[]), OleDbType.Binary, 1073741823, IsLong: true),
                "BINARY" or "VARBINARY" => new(typeof(byte[]), OleDbType.Binary, size ?? 510),
                _ => null
            };
        }

        /// <summary>For expressions without a declared type: SQLite's own storage class.</summary>
        public static AccessColumn FromSqliteType(Type? sqliteType)
        {
            if (sqliteType == typeof(long)) return new(typeof(long), OleDbType.BigInt, 8);
            if (sqliteType == typeof(double)) return new(typeof(double), OleDbType.Double, 8);
            if (sqliteType == typeof(byte[])) return new(typeof(byte[]), OleDbType.Binary, 1073741823, IsLong: true);
            return new(typeof(string), OleDbType.WChar, LongSize, IsLong: true);
        }
    }
}
