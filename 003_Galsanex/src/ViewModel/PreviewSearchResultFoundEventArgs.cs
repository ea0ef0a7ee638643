/*
 * Async event data carrying a search result that was found, along with a cancellation token source
 * for handlers.
 */
using System.Threading;
using Galsanex.Model;

namespace Galsanex.ViewModel;

public class PreviewSearchResultFoundEventArgs(RecordViewModel result, CancellationTokenSource cancellationTokenSource) : AsyncEventArgs
{
    public RecordViewModel Result { get; } = result;
    public CancellationTokenSource CancellationTokenSource { get; } = cancellationTokenSource;
}
