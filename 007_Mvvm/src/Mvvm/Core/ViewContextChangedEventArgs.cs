/*
 * Holds the view context before and after a change; both are set once in the constructor.
 */
namespace Mvvm.Core
{
    public class ViewContextChangedEventArgs
    {
        public ViewContextChangedEventArgs(ViewContext previous, ViewContext current)
        {
            Previous = previous;
            Current = current;
        }

        public ViewContext Previous { get; }

        public ViewContext Current { get; }
    }
}
