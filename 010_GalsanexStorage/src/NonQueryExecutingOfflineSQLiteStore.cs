using System.Collections.Generic;
using System.Threading;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json.Linq;

namespace Galsanex.Storage
{
    /// <summary>
    /// The SQL access the storage classes use on their SQLite file.
    /// </summary>
    internal interface IGenericSqlite
    {
        Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters, CancellationToken cancellationToken = default);

        void ExecuteNonQuery(string sql, IDictionary<string, object> parameters = null);

        Task UpsertAsync(string tableName, IEnumerable<JObject> items, bool ignoreMissingColumns, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// The offline store of a project file, which can also run statements that return nothing.
    /// </summary>
    public class NonQueryExecutingOfflineSQLiteStore : OfflineSQLiteStore, IGenericSqlite
    {
        private readonly IDebugLogger _logger;

        public NonQueryExecutingOfflineSQLiteStore(string connectionString, IDebugLogger logger) : base(connectionString)
        {
            _logger = logger;
        }

        public void ExecuteNonQuery(string sql, IDictionary<string, object> parameters = null)
        {
            _logger?.Debug("SQL: " + sql);
            ExecuteNonQueryInternal(sql, parameters);
        }

        /// <summary>
        /// Creates the defined tables that are missing, without touching the existing ones' rows.
        /// </summary>
        public Task SoftInitialize() => InitializeAsync();

        /// <summary>
        /// Defines a table of <typeparamref name="T"/> rows by an example row.
        /// </summary>
        public void DefineTable<T>(string tableName, JObject definition) => DefineTable(tableName, definition);
    }
}
