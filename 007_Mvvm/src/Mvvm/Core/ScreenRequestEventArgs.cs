/*
 * Carries the wrapped screen request to hub show and hide handlers.
 */
namespace Mvvm.Core
{
    public class ScreenRequestEventArgs : AsyncEventArgs
    {
        public ScreenRequestEventArgs(ScreenRequest request) => Request = request;

        public ScreenRequest Request { get; }
    }
}
