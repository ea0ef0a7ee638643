// Stand-in for Microsoft.Datasync.Client / Microsoft.Datasync.Client.SQLiteStore (not served here): the offline
// store. Tables, rows and the pending-operations queue are kept in SQLite (SQLitePCLRaw).
using System.Reflection;
using Microsoft.Datasync.Client.Offline.Queue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SQLitePCL;

namespace Microsoft.Datasync.Client
{
    /// <summary>
    /// Names the table an entity type is kept in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DataTableAttribute : Attribute
    {
        public DataTableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        internal static string GetTableName(Type type) => type.GetCustomAttribute<DataTableAttribute>()?.Name ?? type.Name.ToLowerInvariant();
    }
}

namespace Microsoft.Datasync.Client.Offline.Queue
{
    public enum TableOperationKind
    {
        Delete = 0,
        Insert = 1,
        Update = 2,
    }

    public enum TableOperationState
    {
        Pending = 0,
        Attempted = 1,
        Failed = 2,
    }
}

namespace Microsoft.Datasync.Client.Offline
{
    /// <summary>
    /// An offline store: the tables it defines and the rows in them.
    /// </summary>
    public abstract class AbstractOfflineStore : IDisposable
    {
        internal const string OperationsTable = "__operations";
        internal const string ErrorsTable = "__errors";
        internal const string ConfigTable = "__config";

        /// <summary>
        /// Column name to column kind of every defined table.
        /// </summary>
        protected internal readonly Dictionary<string, Dictionary<string, JTokenType>> TableDefinitions = new(StringComparer.OrdinalIgnoreCase);

        public bool IsInitialized { get; protected set; }

        /// <summary>
        /// Defines the table of entity type <typeparamref name="T"/> from its JSON properties.
        /// </summary>
        public void DefineTable<T>(JsonSerializerSettings settings = null) =>
            DefineTable<T>(DataTableAttribute.GetTableName(typeof(T)), settings);

        public void DefineTable<T>(string tableName, JsonSerializerSettings settings = null)
        {
            var resolver = (settings ?? new Serialization.DatasyncSerializerSettings()).ContractResolver ?? new DefaultContractResolver();
            if (resolver.ResolveContract(typeof(T)) is not JsonObjectContract contract)
            {
                throw new ArgumentException($"{typeof(T).Name} is not an object type", nameof(T));
            }

            var columns = new Dictionary<string, JTokenType>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in contract.Properties.Where(p => !p.Ignored && p.Readable))
            {
                columns[property.PropertyName!] = ToTokenType(property.PropertyType!);
            }

            DefineTable(tableName, columns);
        }

        /// <summary>
        /// Defines a table from an example row: each property gives a column of its token type.
        /// </summary>
        public void DefineTable(string tableName, JObject definition)
        {
            var columns = new Dictionary<string, JTokenType>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in definition.Properties())
            {
                columns[property.Name] = property.Value.Type;
            }

            DefineTable(tableName, columns);
        }

        /// <summary>
        /// A table may be defined or redefined at any time in this stub, even after InitializeAsync
        /// has run. The library's store throws InvalidOperationException for a definition made
        /// after initialization.
        /// </summary>
        private void DefineTable(string tableName, Dictionary<string, JTokenType> columns)
        {
            if (!columns.ContainsKey("id"))
            {
                columns["id"] = JTokenType.String;
            }

            TableDefinitions[tableName] = columns;
        }

        protected void DefineSystemTables()
        {
            DefineTable(OperationsTable, new JObject
            {
                { "id", string.Empty }, { "kind", 0 }, { "state", 0 }, { "tableName", string.Empty }, { "itemId", string.Empty },
                { "item", string.Empty }, { "sequence", 0L }, { "version", 0L }
            });
            DefineTable(ErrorsTable, new JObject
            {
                { "id", string.Empty }, { "httpStatus", 0 }, { "operationVersion", 0L }, { "operationKind", 0 }, { "tableName", string.Empty },
                { "tableKind", 0 }, { "item", string.Empty }, { "rawResult", string.Empty }
            });
            DefineTable(ConfigTable, new JObject { { "id", string.Empty }, { "value", string.Empty } });
        }

        private static JTokenType ToTokenType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(Guid) || type == typeof(char) || type == typeof(Uri)) return JTokenType.String;
            if (type == typeof(bool)) return JTokenType.Boolean;
            if (type.IsEnum || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(uint) || type == typeof(ulong)) return JTokenType.Integer;
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return JTokenType.Float;
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return JTokenType.Date;
            if (type == typeof(TimeSpan)) return JTokenType.TimeSpan;
            if (type == typeof(byte[])) return JTokenType.Bytes;
            return typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? JTokenType.Array : JTokenType.Object;
        }

        public abstract Task InitializeAsync(CancellationToken cancellationToken = default);

        public abstract Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters, CancellationToken cancellationToken = default);

        public abstract Task UpsertAsync(string tableName, IEnumerable<JObject> items, bool ignoreMissingColumns, CancellationToken cancellationToken = default);

        public abstract Task<JObject> GetItemAsync(string tableName, string id, CancellationToken cancellationToken = default);

        public abstract Task<IList<JObject>> GetItemsAsync(string tableName, CancellationToken cancellationToken = default);

        public abstract Task DeleteAsync(string tableName, IEnumerable<string> ids, CancellationToken cancellationToken = default);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Microsoft.Datasync.Client.SQLiteStore
{
    using Microsoft.Datasync.Client.Offline;

    /// <summary>
    /// An error reported by SQLite.
    /// </summary>
    public class SQLiteException : Exception
    {
        public SQLiteException(string message, int sqliteErrorCode, string sqliteMessage)
            : base($"{message}: {sqliteMessage} ({sqliteErrorCode})")
        {
            SqliteErrorCode = sqliteErrorCode;
            SqliteMessage = sqliteMessage;
        }

        public int SqliteErrorCode { get; }

        public string SqliteMessage { get; }
    }

    /// <summary>
    /// The offline store kept in one SQLite file. The connection string is a path or a SQLite URI
    /// ("file:path?mode=ro").
    /// </summary>
    public class OfflineSQLiteStore : AbstractOfflineStore
    {
        private readonly object _lock = new();
        private sqlite3 _db;

        static OfflineSQLiteStore()
        {
            Batteries_V2.Init();
        }

        public OfflineSQLiteStore(string connectionString)
        {
            ConnectionString = connectionString;
            int flags = raw.SQLITE_OPEN_URI | raw.SQLITE_OPEN_FULLMUTEX |
                        (connectionString.Contains("mode=ro") ? raw.SQLITE_OPEN_READONLY : raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE);
            int rc = raw.sqlite3_open_v2(connectionString, out _db, flags, null);
            if (rc != raw.SQLITE_OK)
            {
                var message = _db == null ? "cannot open" : raw.sqlite3_errmsg(_db).utf8_to_string();
                throw new SQLiteException("Opening " + connectionString + " failed", rc, message);
            }

            DefineSystemTables();
        }

        public string ConnectionString { get; }

        /// <summary>
        /// Creates the defined tables that are missing and adds missing columns to existing ones.
        /// </summary>
        public override Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                foreach (var (tableName, columns) in TableDefinitions)
                {
                    if (ConnectionString.Contains("mode=ro"))
                    {
                        break;
                    }

                    if (tableName.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var existing = Query($"PRAGMA table_info([{tableName}])", null).Select(r => r.Value<string>("name")).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    if (existing.Count == 0)
                    {
                        var columnSql = columns.Select(c => $"[{c.Key}] {ToSqlType(c.Value)}{(c.Key == "id" ? " PRIMARY KEY" : string.Empty)}");
                        Execute($"CREATE TABLE IF NOT EXISTS [{tableName}] ({string.Join(", ", columnSql)})", null);
                    }
                    else
                    {
                        foreach (var column in columns.Where(c => !existing.Contains(c.Key)))
                        {
                            Execute($"ALTER TABLE [{tableName}] ADD COLUMN [{column.Key}] {ToSqlType(column.Value)}", null);
                        }
                    }
                }

                IsInitialized = true;
            }

            return Task.CompletedTask;
        }

        public override Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                TableDefinitions.TryGetValue(tableName ?? string.Empty, out var columns);
                return Task.FromResult<IList<JObject>>(Query(sql, parameters, columns));
            }
        }

        /// <summary>
        /// Runs a query whose result columns are typed by <paramref name="definition"/> (an example row).
        /// </summary>
        public Task<IList<JObject>> ExecuteQueryAsync(JObject definition, string sql, IDictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                var columns = definition?.Properties().ToDictionary(p => p.Name, p => p.Value.Type, StringComparer.OrdinalIgnoreCase);
                return Task.FromResult<IList<JObject>>(Query(sql, parameters, columns));
            }
        }

        public override Task UpsertAsync(string tableName, IEnumerable<JObject> items, bool ignoreMissingColumns, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                var columns = GetColumns(tableName);
                foreach (var item in items)
                {
                    var values = new Dictionary<string, object>();
                    foreach (var property in item.Properties())
                    {
                        if (!columns.TryGetValue(property.Name, out var kind))
                        {
                            if (ignoreMissingColumns)
                            {
                                continue;
                            }

                            throw new InvalidOperationException($"Column {property.Name} is not defined on table {tableName}");
                        }

                        values[columns.Keys.First(k => string.Equals(k, property.Name, StringComparison.OrdinalIgnoreCase))] = ToSqlValue(property.Value, kind);
                    }

                    var names = values.Keys.ToList();
                    var sql = $"INSERT INTO [{tableName}] ({string.Join(", ", names.Select(n => $"[{n}]"))}) VALUES ({string.Join(", ", names.Select((_, i) => "@p" + i))})";
                    var updates = names.Where(n => n != "id").Select(n => $"[{n}] = excluded.[{n}]").ToList();
                    sql += updates.Count == 0 ? " ON CONFLICT([id]) DO NOTHING" : $" ON CONFLICT([id]) DO UPDATE SET {string.Join(", ", updates)}";
                    Execute(sql, names.Select((n, i) => (key: "@p" + i, value: values[n])).ToDictionary(p => p.key, p => p.value));
                }
            }

            return Task.CompletedTask;
        }

        public override Task<JObject> GetItemAsync(string tableName, string id, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                var rows = Query($"SELECT * FROM [{tableName}] WHERE [id] = @id", new Dictionary<string, object> { { "@id", id } }, GetColumns(tableName));
                return Task.FromResult(rows.FirstOrDefault());
            }
        }

        public override Task<IList<JObject>> GetItemsAsync(string tableName, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                return Task.FromResult<IList<JObject>>(Query($"SELECT * FROM [{tableName}]", null, GetColumns(tableName)));
            }
        }

        public override Task DeleteAsync(string tableName, IEnumerable<string> ids, CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                foreach (var id in ids)
                {
                    Execute($"DELETE FROM [{tableName}] WHERE [id] = @id", new Dictionary<string, object> { { "@id", id } });
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs a statement that returns no rows.
        /// </summary>
        protected void ExecuteNonQueryInternal(string sql, IDictionary<string, object> parameters = null)
        {
            lock (_lock)
            {
                Execute(sql, parameters);
            }
        }

        private Dictionary<string, JTokenType> GetColumns(string tableName) =>
            TableDefinitions.TryGetValue(tableName, out var columns) ? columns : throw new InvalidOperationException($"Table {tableName} is not defined");

        private void Execute(string sql, IDictionary<string, object> parameters) => Query(sql, parameters);

        private List<JObject> Query(string sql, IDictionary<string, object> parameters, Dictionary<string, JTokenType> columns = null)
        {
            if (_db == null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            var rows = new List<JObject>();
            var remaining = sql;
            while (!string.IsNullOrWhiteSpace(remaining))
            {
                int rc = raw.sqlite3_prepare_v2(_db, remaining, out sqlite3_stmt stmt, out string tail);
                Check(rc, sql);
                remaining = tail;
                if (stmt == null)
                {
                    continue;
                }

                try
                {
                    Bind(stmt, parameters);
                    while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                    {
                        rows.Add(ReadRow(stmt, columns));
                    }

                    if (rc != raw.SQLITE_DONE)
                    {
                        Check(rc, sql);
                    }
                }
                finally
                {
                    raw.sqlite3_finalize(stmt);
                }
            }

            return rows;
        }

        private void Check(int rc, string sql)
        {
            if (rc != raw.SQLITE_OK && rc != raw.SQLITE_ROW && rc != raw.SQLITE_DONE)
            {
                throw new SQLiteException("Error executing SQL statement " + sql, rc, raw.sqlite3_errmsg(_db).utf8_to_string());
            }
        }

        private static void Bind(sqlite3_stmt stmt, IDictionary<string, object> parameters)
        {
            if (parameters == null)
            {
                return;
            }

            foreach (var (name, value) in parameters)
            {
                int index = raw.sqlite3_bind_parameter_index(stmt, name);
                if (index == 0)
                {
                    continue;
                }

                switch (value)
                {
                    case null:
                        raw.sqlite3_bind_null(stmt, index);
                        break;
                    case bool b:
                        raw.sqlite3_bind_int64(stmt, index, b ? 1 : 0);
                        break;
                    case int or long or short or byte or uint or Enum:
                        raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(value));
                        break;
                    case double or float or decimal:
                        raw.sqlite3_bind_double(stmt, index, Convert.ToDouble(value));
                        break;
                    case byte[] bytes:
                        raw.sqlite3_bind_blob(stmt, index, bytes);
                        break;
                    case DateTimeOffset dto:
                        raw.sqlite3_bind_text(stmt, index, dto.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"));
                        break;
                    case JToken token:
                        raw.sqlite3_bind_text(stmt, index, token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None));
                        break;
                    default:
                        raw.sqlite3_bind_text(stmt, index, value.ToString());
                        break;
                }
            }
        }

        private static JObject ReadRow(sqlite3_stmt stmt, Dictionary<string, JTokenType> columns)
        {
            var row = new JObject();
            int count = raw.sqlite3_column_count(stmt);
            for (int i = 0; i < count; i++)
            {
                string name = raw.sqlite3_column_name(stmt, i).utf8_to_string();
                JTokenType kind = JTokenType.None;
                columns?.TryGetValue(name, out kind);
                JToken value = raw.sqlite3_column_type(stmt, i) switch
                {
                    raw.SQLITE_NULL => JValue.CreateNull(),
                    raw.SQLITE_INTEGER => kind == JTokenType.Boolean ? new JValue(raw.sqlite3_column_int64(stmt, i) != 0) : new JValue(raw.sqlite3_column_int64(stmt, i)),
                    raw.SQLITE_FLOAT => new JValue(raw.sqlite3_column_double(stmt, i)),
                    raw.SQLITE_BLOB => new JValue(raw.sqlite3_column_blob(stmt, i).ToArray()),
                    _ => FromText(raw.sqlite3_column_text(stmt, i).utf8_to_string(), kind)
                };
                row[name] = value;
            }

            return row;
        }

        private static JToken FromText(string text, JTokenType kind)
        {
            if (kind is JTokenType.Object or JTokenType.Array && text.Length > 0 && (text[0] == '{' || text[0] == '['))
            {
                try
                {
                    return JToken.Parse(text);
                }
                catch (JsonReaderException)
                {
                    return new JValue(text);
                }
            }

            return new JValue(text);
        }

        private static object ToSqlValue(JToken token, JTokenType kind)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return null;
            }

            return token.Type switch
            {
                JTokenType.Boolean => token.Value<bool>(),
                JTokenType.Integer => token.Value<long>(),
                JTokenType.Float => token.Value<double>(),
                JTokenType.Bytes => token.Value<byte[]>(),
                JTokenType.String when kind == JTokenType.Bytes => Convert.FromBase64String(token.Value<string>()),
                JTokenType.String or JTokenType.Date or JTokenType.Guid or JTokenType.Uri or JTokenType.TimeSpan => token.Type == JTokenType.Date ? token.ToString(Formatting.None).Trim('"') : token.Value<string>(),
                _ => token.ToString(Formatting.None)
            };
        }

        private static string ToSqlType(JTokenType kind) => kind switch
        {
            JTokenType.Boolean => "BOOLEAN",
            JTokenType.Integer => "INTEGER",
            JTokenType.Float => "FLOAT",
            JTokenType.Date => "DATETIME",
            JTokenType.Bytes => "BLOB",
            _ => "TEXT"
        };

        protected override void Dispose(bool disposing)
        {
            lock (_lock)
            {
                _db?.Dispose();
                _db = null;
            }
        }
    }
}
