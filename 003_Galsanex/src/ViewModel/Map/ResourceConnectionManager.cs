using System;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Map
{
    /// <summary>
    /// Manager for dealing with connections to arbitrary resources.
    /// </summary>
    /// <typeparam name="TConnection">The type of connection.</typeparam>
    public class ResourceConnectionManager<TConnection> : IResourceConnectionManager, IAsyncDisposable
        where TConnection : class
    {
        #region -- Data Members --
        /// <summary>
        /// The callback to use to create a connection.
        /// </summary>
        private readonly Func<TConnection> _connectionCreatorCallback;

        /// <summary>
        /// The callback to use to close a connection.
        /// </summary>
        private readonly Func<TConnection, Task> _connectionCloseCallback;

        /// <summary>
        /// An object to use to synchronize access to mutable state.
        /// </summary>
        private readonly object _stateLock;

        /// <summary>
        /// The current open connection.
        /// </summary>
        private TConnection? _currentConnection;

        /// <summary>
        /// Whether the connection has been permanently closed.
        /// </summary>
        private bool _permanentlyClosed;
        #endregion -- Data Members --

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceConnectionManager{TConnection}"/> class.
        /// </summary>
        /// <param name="connectionCreatorCallback">The callback to use to create a connection.</param>
        /// <param name="connectionCloseCallback">The callback to use to close a connection.</param>
        /// <param name="closeConnectionAfterUse">Whether to close the connection after use.</param>
        /// <exception cref="ArgumentNullException">If anything is null.</exception>
        public ResourceConnectionManager(Func<TConnection> connectionCreatorCallback, Func<TConnection, Task> connectionCloseCallback, bool closeConnectionAfterUse = true)
        {
            _connectionCreatorCallback = connectionCreatorCallback ?? throw new ArgumentNullException(nameof(connectionCreatorCallback));
            _connectionCloseCallback = connectionCloseCallback ?? throw new ArgumentNullException(nameof(connectionCloseCallback));
            _stateLock = new object();
            CloseConnectionAfterUse = closeConnectionAfterUse;
        }

        /// <inheritdoc />
        public bool CloseConnectionAfterUse { get; }

        /// <summary>
        /// Creates the connection, or gets the existing one.
        /// </summary>
        /// <returns>the connection.</returns>
        public TConnection? CreateConnection()
        {
            // Checked and assigned under the lock so that concurrent callers share one connection,
            // and no connection is created after a permanent close.
            lock (_stateLock)
            {
                // Once permanently closed, the manager never hands out a connection again; callers
                // must treat null as "no more connections allowed".
                if (_permanentlyClosed)
                {
                    return null;
                }
                // The creator callback runs only when no connection is cached, so repeated calls
                // reuse the same instance until it is closed.
                return _currentConnection ??= _connectionCreatorCallback();
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <returns>the task</returns>
        public Task CloseConnection()
        {
            return CloseConnection(false);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <param name="permanent">Whether to permanently close the connection.</param>
        /// <returns>the task</returns>
        public async Task CloseConnection(bool permanent)
        {
            TConnection? currentConnection;

            // The connection is detached from the state inside the lock, but closed outside it,
            // because the lock cannot be held across an await.
            lock (_stateLock)
            {
                if (permanent)
                {
                    // The flag is set before the connection is detached, so a CreateConnection
                    // racing with this close cannot open a new one afterwards.
                    _permanentlyClosed = true;
                }

                currentConnection = _currentConnection;
                _currentConnection = null;
            }

            // A second close, or a close with nothing open, finds null here and does not invoke
            // the close callback.
            if (currentConnection != null)
            {
                await _connectionCloseCallback(currentConnection);
            }
        }

        /// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            // Disposal is a permanent close, so later CreateConnection calls return null instead
            // of reopening the resource.
            await CloseConnection(true);
        }
    }
}
