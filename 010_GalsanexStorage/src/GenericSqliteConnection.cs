/*
 * Wraps one SQLite database file in two handles: a sqlite-net async connection for typed tables,
 * raw SQL and transactions, and an offline store built from the same file path for JSON queries
 * and table definitions. Transaction state lives in one shared TransactionArgs field, so nested
 * StartOrContinueTransaction calls join the outer transaction. Only the call that opened a
 * transaction commits or rolls it back and raises the bulk-operation events. Initialize must run
 * before any SQL that uses the NATSORT collation or the ST_ functions, because it registers them
 * on the raw connection handle after the store is soft-initialized.
 */
using Microsoft.Datasync.Client.Offline;
using Newtonsoft.Json.Linq;
using SQLite;
using SQLitePCL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Storage.Extensions;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage
{
    public class GenericSqliteConnection : IBulkOperationManager
    {
        /// <summary>
        /// Value SQLite's C API defines as SQLITE_ANY, so the registered functions accept arguments
        /// in any text encoding.
        /// </summary>
        private const int AnyTextEncoding = 5;

        private readonly IGeospatialDataConverter _geospatialDataConverter;
        private readonly NonQueryExecutingOfflineSQLiteStore _store;
        /// <summary>
        /// Non-null while a transaction opened here is active; IsBulkOperationStarted reads this
        /// field, and commit or rollback clears it.
        /// </summary>
        private TransactionArgs? _transactionArgs;

        public GenericSqliteConnection( LocalStorageInfo info, IDebugLogger logger, IGeospatialDataConverter geospatialDataConverter )
        {
            _geospatialDataConverter = geospatialDataConverter;
            var filepath = info.Filepath;
            FilePath = filepath;

            // A read-only database replaces every flag, including Create, so it is never created
            // when the file is missing.
            SQLiteOpenFlags flags = SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache;
            if ( info.IsReadonly )
            {
                flags = SQLiteOpenFlags.ReadOnly;
                IsReadonly = true;
            }

            // The third argument makes sqlite-net store DateTime values as ticks.
            Connection = new SQLiteAsyncConnection( filepath, flags, true );
            Logger = logger;

            var connection = DataStorage.FilepathToSqliteConnectionString( filepath, null );
            Logger.Debug( $"Connecting to database {connection}" );
            Store = _store = new NonQueryExecutingOfflineSQLiteStore( connection, Logger );
        }

        public AsyncTableQuery<GalsanexEntityMetaData> EntityTable => Connection.Table<GalsanexEntityMetaData>();

        public string FilePath { get; }

        public bool IsReadonly { get; }

        public IDebugLogger Logger { get; }

        protected internal SQLiteAsyncConnection Connection { get; }

        internal IGenericSqlite Store { get; }

        /// <summary>
        /// Pairs with CompleteBulkOperation. The transaction is opened before handlers run, so
        /// their work falls inside it.
        /// </summary>
        public async Task StartBulkOperation()
        {
            await BeginTransaction();
            await RaiseBulkOperationStarted( new SimpleAsyncEventArgs() );
        }

        /// <summary>
        /// Commits whatever transaction is open, whichever caller started it, then awaits the
        /// completion handlers.
        /// </summary>
        public async Task CompleteBulkOperation()
        {
            await CommitTransaction();
            await RaiseBulkOperationCompleted( new SimpleAsyncEventArgs() );
        }

        public event EventHandler<SimpleAsyncEventArgs>? BulkOperationStarted;
        public event EventHandler<SimpleAsyncEventArgs>? BulkOperationCompleted;

        public bool IsBulkOperationStarted => _transactionArgs != null;

        /// <summary>
        /// GetTableInfoAsync returns no columns for a missing table, so the entity table is only
        /// described to the store when it already exists.
        /// </summary>
        public async Task Initialize()
        {
            var info = await Connection.GetTableInfoAsync( "galsanex_entity" );
            if ( info?.Count > 0 )
            {
                _store.DefineTable<GalsanexEntityMetaData>( "galsanex_entity", JsonSerializeHelper.MetaDataSerializerSettings );
            }
            // Needed because AbstractOfflineStore.DefineSystemTables() describes the old master table and josn.net doens't know how to serialize it
            _store.DefineTable<JObject>( "sqlite_master", new JObject { { "name", String.Empty } } );

            // Must come after the table definitions above, which it takes into account.
            await _store.SoftInitialize();
            AddCustomUserFunctions();
        }

        public async Task ExecuteAsync( string sql, params object?[] args )
        {
            Logger.Debug( $"SQL: {sql}" );
            await Connection.ExecuteAsync( sql, args );
        }

        public async Task<T> ExecuteScalarAsync<T>( string sql, params object?[] args )
        {
            Logger.Debug( $"SQL: {sql}" );
            return await Connection.ExecuteScalarAsync<T>( sql, args );
        }

        /// <summary>
        /// An earlier TransactionArgs is replaced, and its queued continuations are dropped, if
        /// this is called while one is active.
        /// </summary>
        public async Task BeginTransaction()
        {
            if ( _transactionArgs != null )
            {
                Logger.Warn( "Transaction was started previously" );
            }
            Logger.Debug( "BEGIN TRANSACTION" );
            _transactionArgs = new TransactionArgs();
            await Connection.ExecuteAsync( "BEGIN TRANSACTION;" );
        }

        public async Task StartOrContinueTransaction( Func<Task> transaction )
        {
            await StartOrContinueTransaction( _ => transaction() );
        }

        /// <summary>
        /// For example, an outer call opens the transaction and an inner call sees
        /// IsBulkOperationStarted, runs its body on the same args and does not commit. If the inner
        /// body throws, it rethrows without rolling back, and the outer call's catch performs the
        /// rollback.
        /// </summary>
        public async Task StartOrContinueTransaction( Func<TransactionArgs, Task> transaction )
        {
            if ( Connection == null )
            {
                throw new InvalidOperationException( "Cannot start transaction. Database not initialized" );
            }

            bool startedTransaction = false;

            if ( !IsBulkOperationStarted )
            {
                await BeginTransaction();
                startedTransaction = true;
                var e = new SimpleAsyncEventArgs();
                await RaiseBulkOperationStarted( e );
            }
            // The fallback only matters if a transaction is marked started without args, which
            // BeginTransaction never leaves.
            var ta = _transactionArgs ?? ( _transactionArgs = new TransactionArgs() );
            bool success = false;
            try
            {
                await transaction( ta );
                if ( startedTransaction )
                {
                    await CommitTransaction();
                }
                success = true;
            }
            catch ( Exception ex )
            {
                Logger.Error( "Failed to batch upsert", ex );
                if ( startedTransaction )
                {
                    await RollbackTransaction();
                }

                // A bare throw keeps the original stack trace after the rollback.
                throw;
            }
            finally
            {
                // Runs even when commit or rollback throws, so queued continuations always learn
                // the outcome. A nested call runs them with its own result, before the outer
                // commit.
                await ta.ExecuteContinuations( success );
                if ( startedTransaction )
                {
                    var e = new SimpleAsyncEventArgs();
                    await RaiseBulkOperationCompleted( e );
                }
            }
        }

        public async Task CloseAsync()
        {
            Logger.Debug( $"Closing generic SQL connections" );
            _store.Dispose();
            await Connection.CloseAsync();
        }

        public async Task<IList<JObject>?> ExecuteQueryAsync( string table, string sqlStatement, IDictionary<string, object?> parameters, CancellationToken token )
        {
            Logger.Debug( $"SQL [{table}]: {sqlStatement}" );

            return await Store.ExecuteQueryAsync( table, sqlStatement, parameters, token );
        }

        public Task InsertOrReplaceAsync( object obj )
        {
            return Connection.InsertOrReplaceAsync( obj );
        }

        public AsyncTableQuery<T> Table<T>() where T : new()
        {
            return Connection.Table<T>();
        }

        public void DefineTable( string tableName, JObject definition )
        {
            _store.DefineTable( tableName, definition );
        }

        /// <summary>
        /// A handler may set HandlingTask on the args. Awaiting it lets an async handler finish
        /// before the bulk operation continues.
        /// </summary>
        protected async Task RaiseBulkOperationStarted( SimpleAsyncEventArgs e )
        {
            BulkOperationStarted?.Invoke( this, e );
            if ( e.HandlingTask != null )
            {
                await e.HandlingTask;
            }
        }

        protected async Task RaiseBulkOperationCompleted( SimpleAsyncEventArgs e )
        {
            BulkOperationCompleted?.Invoke( this, e );
            if ( e.HandlingTask != null )
            {
                await e.HandlingTask;
            }
        }

        /// <summary>
        /// Holding the connection lock keeps other users of the handle out while the collation and
        /// functions are registered.
        /// </summary>
        private void AddCustomUserFunctions()
        {
            var connection = Connection.GetConnection();

            using ( connection.Lock() )
            {
                // Gives SQL such as ORDER BY name COLLATE NATSORT natural, culture-aware,
                // case-insensitive ordering through the comparer.
                var comparer = new NaturalSortComparer( StringComparison.CurrentCultureIgnoreCase );
                var rc = raw.sqlite3_create_collation(
                    connection.Handle,
                    "NATSORT",
                    null,
                    ( ign, s1, s2 ) => comparer.Compare( s1, s2 )
                );

                raw.sqlite3_create_function(
                    connection.Handle,
                    "ST_IsEmpty",
                    1,
                    AnyTextEncoding,
                    IntPtr.Zero,
                    ( ctx, data, args ) =>
                    {
                        // The argument is read as text, and the result is 1 when that text is
                        // empty or whitespace, otherwise 0.
                        var val = raw.sqlite3_value_text( args[0] ).utf8_to_string();

                        raw.sqlite3_result_int( ctx, string.IsNullOrWhiteSpace( val ) ? 1 : 0 );
                    }
                );

                raw.sqlite3_create_function(
                    connection.Handle,
                    "ST_MinX",
                    1,
                    AnyTextEncoding,
                    IntPtr.Zero,
                    GetMinX
                );
                raw.sqlite3_create_function(
                    connection.Handle,
                    "ST_MaxX",
                    1,
                    AnyTextEncoding,
                    IntPtr.Zero,
                    GetMaxX
                );
                raw.sqlite3_create_function(
                    connection.Handle,
                    "ST_MinY",
                    1,
                    AnyTextEncoding,
                    IntPtr.Zero,
                    GetMinY
                );
                raw.sqlite3_create_function(
                    connection.Handle,
                    "ST_MaxY",
                    1,
                    AnyTextEncoding,
                    IntPtr.Zero,
                    GetMaxY
                );
            }
        }

        /// <summary>
        /// SQLite calls this synchronously, so the conversion task is blocked on with Result. Max
        /// over nullable values yields null for an empty array or all-null values, and that null is
        /// returned as 0.
        /// </summary>
        private void GetMaxY( sqlite3_context ctx, object data, sqlite3_value[] args )
        {
            var values = ConvertValue( args );
            raw.sqlite3_result_double( ctx, values.Result.Max( v => v.MaxY ) ?? 0 );
        }

        /// <summary>
        /// Mirrors GetMaxY with Min over MinY; an empty conversion gives 0, not a missing value.
        /// </summary>
        private void GetMinY( sqlite3_context ctx, object data, sqlite3_value[] args )
        {
            var values = ConvertValue( args );
            raw.sqlite3_result_double( ctx, values.Result.Min( v => v.MinY ) ?? 0 );
        }

        /// <summary>
        /// Same pattern for MaxX. For example, converted values with MaxX 3 and 7 return 7.
        /// </summary>
        private void GetMaxX( sqlite3_context ctx, object data, sqlite3_value[] args )
        {
            var values = ConvertValue( args );
            raw.sqlite3_result_double( ctx, values.Result.Max( v => v.MaxX ) ?? 0 );
        }

        /// <summary>
        /// Same pattern for MinX. For example, MinX values of 3 and 7 return 3.
        /// </summary>
        private void GetMinX( sqlite3_context ctx, object data, sqlite3_value[] args )
        {
            var values = ConvertValue( args );
            raw.sqlite3_result_double( ctx, values.Result.Min( v => v.MinX ) ?? 0 );
        }

        /// <summary>
        /// Only the first argument is used. Its blob is copied into a managed array before the
        /// callback returns, because the span points into SQLite's own memory.
        /// </summary>
        private Task<GeospatialValue[]> ConvertValue( IReadOnlyList<sqlite3_value> args )
        {
            var blob = raw.sqlite3_value_blob( args[0] );
            return _geospatialDataConverter.Convert( blob.ToArray() );
        }

        /// <summary>
        /// Still issues COMMIT after the warning, and clears the args so IsBulkOperationStarted
        /// becomes false.
        /// </summary>
        private async Task CommitTransaction()
        {
            if ( _transactionArgs == null )
            {
                Logger.Warn( "No transaction started to commit" );
            }
            Logger.Debug( "COMMIT TRANSACTION" );
            await Connection.ExecuteAsync( "COMMIT;" );
            _transactionArgs = null;
        }

        /// <summary>
        /// Clears the args the same way as commit, so a later StartOrContinueTransaction opens a
        /// new transaction.
        /// </summary>
        private async Task RollbackTransaction()
        {
            Logger.Debug( "ROLLBACK TRANSACTION" );
            await Connection.ExecuteAsync( "ROLLBACK;" );
            _transactionArgs = null;
        }

        /// <summary>
        /// Collects callbacks that run once the outcome of the shared transaction is known. Each
        /// callback is told true for success and false for failure.
        /// </summary>
        public class TransactionArgs
        {
            private readonly List<Func<bool, Task>> _continuations = new List<Func<bool, Task>>();
            /// <summary>
            /// Number of continuations already run by a successful call, so a later success does
            /// not run them again.
            /// </summary>
            private int _executedCount;
            public IReadOnlyList<Func<bool, Task>> Continuations => _continuations;

            public void ContinueWith( Func<bool, Task> continuation )
            {
                _continuations.Add( continuation );
            }

            /// <summary>
            /// A success runs only the continuations not yet run; a failure runs them all again.
            /// </summary>
            public async Task ExecuteContinuations( bool result )
            {
                // For example, with three continuations, an inner success runs indices 0 to 2 and
                // sets the count to 3. Two more are then added; an outer success runs only 3 and
                // 4, while a failure runs 0 to 4 with false.
                for ( var i = result ? _executedCount : 0; i < _continuations.Count; i++ )
                {
                    await _continuations[i]( result ).ConfigureAwait( false );
                }
                if ( result )
                {
                    _executedCount = _continuations.Count;
                }
            }
        }
    }
}
