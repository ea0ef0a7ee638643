/*
 * Marks whether an event has been handled, in synchronous and asynchronous forms.
 */
namespace Galsanex;

public class HandledEventArgs : Galsanex.Storage.SimpleAsyncEventArgs
{
    public bool Handled { get; set; }
}

public class HandledAsyncEventArgs : AsyncEventArgs
{
    public bool Handled { get; set; }
}
