/*
 * Runs operations against a file through ResourceConnectionManager instances, using a single-slot
 * semaphore so only one operation, close or dispose runs at a time. The ConnectAsync overloads all
 * funnel into the Task<TResult> version. That version closes the previously used manager when a
 * different one arrives, gets a connection, runs the operation, and closes the connection if the
 * manager asks for it or the operation failed. ComputeFileHash takes this path with a read-only
 * FileStream and caches the result. After DisposeAsync, ConnectAsync returns default without
 * running anything.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorneBex.Core.IO; using Galsanex.Services;

namespace Galsanex.ViewModel.Map
{
    /// <summary>
    /// Class to handle connecting to a file-based resource.
    /// </summary>
    public class FileConnectionHandler : IFileConnectionHandler, IAsyncDisposable
    {
        /// <summary>
        /// Cached result of ComputeFileHash; setting FilePath does not clear it, so the first
        /// computed hash keeps being returned.
        /// </summary>
        private string? _fileHash;
        private bool _isDisposed;
        /// <summary>
        /// Manager used by the most recent ConnectAsync call, read and written only while
        /// _connectionLock is held; it is closed when a different manager is passed and disposed by
        /// DisposeAsync.
        /// </summary>
        private IResourceConnectionManager? _currentConnectionManager;
        /// <summary>
        /// SemaphoreSlim(1, 1) acts as an async mutex, because a lock statement cannot be held
        /// across an await.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _connectionLock = new(1, 1);

        public FileConnectionHandler(FilePath filePath)
        {
            FilePath = filePath;
        }

        /// <inheritdoc/>
        public FilePath FilePath { get; set; }

        /// <summary>
        /// Computes the file hash, given the value of <see cref="FilePath"/>.
        /// </summary>
        /// <returns>the file hash</returns>
        /// <remarks>The hash is computed lazily and cached.</remarks>
        public async Task<string> ComputeFileHash()
        {
            // A new manager is built on every uncached call, so any other current manager is
            // closed first. FileShare.ReadWrite lets other handles keep writing the file. The
            // manager's default close-after-use disposes the stream once hashed. If ConnectAsync
            // returns default (disposed handler), null is stored and the next call tries again.
            return _fileHash ??= await ConnectAsync(
                new ResourceConnectionManager<FileStream>(
                    () => new FileStream(FilePath.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                    async connection => await connection.DisposeAsync()),
                connection =>
                {
                    return StorageHelper.ComputeFileHash(connection, null);
                });
        }

        /// <inheritdoc/>
        public async Task<TResult> ConnectAsync<TConnection, TResult>(ResourceConnectionManager<TConnection> connectionManager, Func<TConnection, TResult> operation)
            where TConnection : class
        {
            // The synchronous operation is wrapped in Task.FromResult, so it runs under the same
            // lock and its exceptions become FileConnectionAccessException.
            return await ConnectAsync(connectionManager, connection =>
            {
                var result = operation(connection); 
                return Task.FromResult(result);
            });
        }

        /// <inheritdoc/>
        public async Task ConnectAsync<TConnection>(ResourceConnectionManager<TConnection> connectionManager, Func<TConnection, Task> operation)
            where TConnection : class
        {
            // Returns a placeholder true so an operation with no result can reuse the
            // Task<TResult> overload.
            await ConnectAsync(connectionManager, async connection =>
            {
                await operation(connection);
                return true;
            });
        }

        /// <inheritdoc/>
        public async Task CloseManagerPermanently<TConnection>(ResourceConnectionManager<TConnection> connectionManager)
            where TConnection : class
        {
            // A null manager is ignored.
            if (connectionManager == null)
            {
                return;
            }

            // Takes the lock so the permanent close cannot interleave with an operation running on
            // the same manager; afterwards that manager's CreateConnection returns null.
            await _connectionLock.WaitAsync();
            try
            {
                await connectionManager.CloseConnection(permanent: true);
            }
            finally
            {
                _connectionLock.Release();
            }
        }

        /// <inheritdoc/>
        public async Task<TResult> ConnectAsync<TResult, TConnection>(ResourceConnectionManager<TConnection> connectionManager, Func<TConnection, Task<TResult>> operation)
            where TConnection : class
        {
            // Checked before taking the lock; default is null for reference results and false for
            // bool.
            if (_isDisposed)
            {
                return default!;
            }

            await _connectionLock.WaitAsync();

            TConnection? connection = default;
            var closeBecauseDisposed = false;
            try
            {
                // First, make sure we're switching to a different connection manager, if we need to
                if (_currentConnectionManager is not null && !ReferenceEquals(_currentConnectionManager, connectionManager))
                {
                    // Non-permanent close, so the previous manager can reconnect later while only
                    // one manager holds an open connection.
                    await _currentConnectionManager.CloseConnection();
                }
                _currentConnectionManager = connectionManager;

                // Now, create the connection
                connection = connectionManager.CreateConnection();
                if (connection == null)
                {
                    // no more connections are allowed
                    return default!;
                }

                // Call the operation
                return await operation(connection);
            }
            catch (Exception ex)
            {
                // Forces a close in finally even for managers created with closeConnectionAfterUse
                // false, so a failed operation never leaves its connection open.
                closeBecauseDisposed = true;
                throw new FileConnectionAccessException($"Error connecting to the file: {ex.Message}", ex);
            }
            finally
            {
                // connection is null when creation threw or the manager was permanently closed, so
                // there is nothing to close then.
                if (connection != null && (connectionManager.CloseConnectionAfterUse || closeBecauseDisposed))
                {
                    await connectionManager.CloseConnection();
                }

                _connectionLock.Release();
            }
        }

        /// <inheritdoc/>
        public async ValueTask DisposeAsync()
        {
            if (_isDisposed)
            {
                return;
            }
            // Set before waiting on the lock so ConnectAsync calls arriving meanwhile return
            // default instead of queuing.
            _isDisposed = true;

            // Waits for any running operation to finish before disposing its manager, which closes
            // it permanently.
            await _connectionLock.WaitAsync();
            try
            {
                if (_currentConnectionManager != null)
                {
                    await _currentConnectionManager.DisposeAsync();
                }
            }
            finally
            {
                _connectionLock.Release();
            }
        }
    }
}
