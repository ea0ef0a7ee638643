using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Mvvm.Core
{
    /// <summary>
    /// Notify the screen when it should be shown or hidden
    /// </summary>
    public static class ScreenChangerHub
    {
        /// <summary>
        /// Raised when the screen should be shown
        /// </summary>
        public static event EventHandler<ScreenRequestEventArgs> ShowScreenRequested;

        /// <summary>
        /// Raised when the screen should be hide
        /// </summary>
        public static event EventHandler<ScreenRequestEventArgs> HideScreenRequested;

        /// <summary>
        /// Raised when the screen should be shown, preview so the event args has the Handled boolean
        /// </summary>
        public static event EventHandler<PreviewScreenRequestEventArgs> PreviewShowScreenRequested;

        /// <summary>
        /// Raised when the screen should be hidden, preview so the event args has the Handled boolean
        /// </summary>
        public static event EventHandler<PreviewScreenRequestEventArgs> PreviewHideScreenRequested;

        /// <summary>
        /// Raised when a screen could not be shown. While someone listens, the failure is reported
        /// here instead of being thrown to the caller of Show.
        /// </summary>
        public static event EventHandler<ScreenRequestFailedEventArgs> ScreenRequestFailed;

        /// <summary>
        /// Allow overriding invoking on the UI thread for the screen change messages
        /// </summary>
        public static bool RaiseEventsOnUIThread { get; set; } = true;

        /// <summary>
        /// With no subscribers, the hide completes at once and nothing is marshalled.
        /// </summary>
        private static Task RaiseHideScreenRequest(ScreenRequest e)
        {
            if (HideScreenRequested == null)
                return Task.CompletedTask;

            // Handlers run on the caller's thread when UI marshalling is off or no
            // System.Mvvm.Current instance exists.
            if (!RaiseEventsOnUIThread || System.Mvvm.Current == null)
                return HideScreenRequested.InvokeAsync(null, new ScreenRequestEventArgs(e));

            return System.Mvvm.Current.InvokeOnUIAsync(
                () => HideScreenRequested.InvokeAsync(null, new ScreenRequestEventArgs(e)));
        }

        /// <summary>
        /// Preview handlers may set Handled to suppress the regular ShowScreenRequested event.
        /// </summary>
        internal static async Task SendShowScreenRequest(ScreenChangeMessage screenMessage)
        {
            var request = new ScreenRequest(screenMessage);
            var args = new PreviewScreenRequestEventArgs(request);
            await RaisePreviewShowScreenRequested(args).ConfigureAwait(false);
            if (args.Handled)
                return;

            try
            {
                await RaiseShowScreenRequest(request).ConfigureAwait(false);
            }
            catch (Exception e) when (ScreenRequestFailed != null)
            {
                ScreenRequestFailed(null, new ScreenRequestFailedEventArgs(request, ExceptionDispatchInfo.Capture(e)));
            }
        }

        internal static async Task SendHideScreenRequest(ScreenChangeMessage screenMessage)
        {
            var request = new ScreenRequest(screenMessage);
            var args = new PreviewScreenRequestEventArgs(request);
            // Preview handlers are invoked directly on the calling thread, never marshalled to the
            // UI like the main event.
            await RaisePreviewHideScreenRequested(args).ConfigureAwait(false);

            if (args.Handled)
                return;

            await RaiseHideScreenRequest(request).ConfigureAwait(false);
        }

        private static Task RaiseShowScreenRequest(ScreenRequest request)
        {
            if (ShowScreenRequested == null)
                return Task.CompletedTask;
            
            if(!RaiseEventsOnUIThread || System.Mvvm.Current == null)
                return ShowScreenRequested.InvokeAsync(null, new ScreenRequestEventArgs(request));

            // A fresh event args instance is built inside the marshalled call, so each raise gets
            // its own.
            return System.Mvvm.Current.InvokeOnUIAsync(() => ShowScreenRequested.InvokeAsync(null, new ScreenRequestEventArgs(request)));
        }

        private static Task RaisePreviewShowScreenRequested(PreviewScreenRequestEventArgs e) =>
            PreviewShowScreenRequested.InvokeAsync(null, e);

        private static Task RaisePreviewHideScreenRequested(PreviewScreenRequestEventArgs e) =>
            PreviewHideScreenRequested.InvokeAsync(null, e);
    }

    public class PreviewScreenRequestEventArgs : ScreenRequestEventArgs
    {
        public PreviewScreenRequestEventArgs(ScreenRequest request) : base(request)
        {
        }

        public bool Handled { get; set; }
    }
}
