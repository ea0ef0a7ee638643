using System;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// Runs work against a shared resource connection; the overloads cover sync, async and
/// async-with-result operations.
/// </summary>
public interface IFileConnectionHandler
{
    // Primary execution methods
    Task<TResult> ConnectAsync<TConnection, TResult>(
        ResourceConnectionManager<TConnection> connectionManager,
        Func<TConnection, TResult> operation) where TConnection : class;

    /// <summary>
    /// The generic parameter order differs from the overloads next to it.
    /// </summary>
    Task ConnectAsync<TConnection>(
        ResourceConnectionManager<TConnection> connectionManager,
        Func<TConnection, Task> operation) where TConnection : class;

    /// <summary>
    /// TResult comes first here, the reverse of the first overload.
    /// </summary>
    Task<TResult> ConnectAsync<TResult, TConnection>(
        ResourceConnectionManager<TConnection> connectionManager,
        Func<TConnection, Task<TResult>> operation) where TConnection : class;

    // Cleanup method for after import is complete, or when exception happens to take down the manager
    Task CloseManagerPermanently<TConnection>(
       ResourceConnectionManager<TConnection> connectionManager) where TConnection : class;

    /// <summary>
    /// Releases the handler; managers already closed permanently are not reopened.
    /// </summary>
    ValueTask DisposeAsync();
}
