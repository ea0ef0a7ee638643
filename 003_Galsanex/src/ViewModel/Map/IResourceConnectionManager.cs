namespace Galsanex.ViewModel.Map;

/// <summary>
/// Implements IAsyncDisposable, so callers should dispose it with await using.
/// </summary>
public interface IResourceConnectionManager : IAsyncDisposable
{
    /// <summary>
    /// Closes the connection to the resource.
    /// </summary>
    Task CloseConnection();
    /// <summary>
    /// This overload takes a permanent flag; the overload without it takes no arguments.
    /// </summary>
    Task CloseConnection(bool permanent);
}
