/*
 * Signals a failure while processing a shared item. GetFriendlyMessage returns a fixed resource
 * string for display, and subclasses can override it.
 */
using Galsanex.Properties;

namespace Galsanex.Services;

public class ShareException : Exception
{
    public ShareException() { }
    public ShareException(string message) : base(message) { }
    public ShareException(string message, Exception innerException) : base(message, innerException) { }

    public virtual string GetFriendlyMessage()
    {
        return StringResources.SharedItemProcessingFailureMessage;
    }
}
