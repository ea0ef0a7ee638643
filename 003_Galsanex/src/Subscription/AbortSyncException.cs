using System;

namespace Galsanex.Subscription
{
    /// <summary>
    /// The user aborted a cloud sync; a cancellation, so handlers of cancelled work also catch it.
    /// </summary>
    public class AbortSyncException : OperationCanceledException
    {
        public AbortSyncException(string message)
            : base(message)
        {
        }
    }
}
