/*
 * Shows toast notifications as Material snackbars, one at a time, on the main thread. Each Show
 * call builds its snackbar and waits until no earlier snackbar is shown or queued. It then prunes
 * finished snackbars from the front of the queue and records the new snackbar with its
 * notification in a lookup. A notification's DismissRequested event is hooked while its snackbar
 * is current and unhooked either when the event fires or when the snackbar is pruned. The handler
 * dismisses whichever snackbar is at the head of the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Android.App;
using Android.Graphics;
using Android.Text;
using Android.Widget;
using Google.Android.Material.Snackbar;
using Mvvm.Core.Notification;
using Galsanex.Services;
using Xamarin.Essentials;

namespace Galsanex.Droid.Services
{
    [SuppressMessage("ReSharper", "SA1600", Justification = "Don't need documentation")]
    public class ToastService : IToastService
    {
        private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(6d);

        /// <summary>
        /// Holds snackbars in display order; the head is the one a dismiss request acts on.
        /// </summary>
        private ConcurrentQueue<Snackbar> _snackBars = new ConcurrentQueue<Snackbar>();
        private ConcurrentDictionary<Snackbar, ToastNotification> _snackBarLookUp = new ConcurrentDictionary<Snackbar, ToastNotification>();
        /// <summary>
        /// True while a Show call is between finishing its wait and showing its snackbar, so a
        /// second Show that is polling at the same time keeps waiting.
        /// </summary>
        private bool _snackbarBeingConstructed;

        public async Task Show(ToastNotification toastNotification)
        {
            var messageBuilder = new SpannableStringBuilder(toastNotification.Message);
            // A zero duration falls back to the long length; any other duration is passed in
            // milliseconds, e.g. 2.5 s becomes 2500.
            var duration = toastNotification.Duration != default(TimeSpan)
                ? (int)toastNotification.Duration.TotalMilliseconds
                : BaseTransientBottomBar.LengthLong;

            var textColor = toastNotification.TextColor.ToAndroid();
            var backgroundColor = toastNotification.Color.ToAndroid();

            // A null caption leaves the snackbar without an action button.
            var actionString = string.IsNullOrWhiteSpace(toastNotification.Action?.Caption)
                ? null
                : toastNotification.Action.Caption;

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var activity = Platform.CurrentActivity;

                var view = activity.Window?.DecorView ?? activity.FindViewById(Android.Resource.Id.Content);

                var snackbar = Snackbar
                    .Make(view, messageBuilder, duration)
                    .SetTextColor(textColor)
                    .SetActionTextColor(textColor)
                    .SetBackgroundTint(backgroundColor)
                    .SetAction(actionString, b =>
                    {
                        if (toastNotification.Action?.Command != null)
                        {
                            // The command runs on the thread pool without being awaited, so the
                            // tap handler returns at once and any errors go to SafeFireAndForget.
                            Task.Run(() =>
                               toastNotification.Action.Command.ExecuteAsync())
                                .SafeFireAndForget();
                        }
                    });

                // Polls every 100 ms. Once this loop ends no earlier snackbar is active, so the
                // pruning below empties the queue and the new snackbar becomes its head.
                while (_snackbarBeingConstructed || _snackBars.Any(x => x.IsShownOrQueued))
                {
                    // ReSharper disable once TaskCancellationFromOtherToken
                    await Task.Delay(100);
                }

                toastNotification.DismissRequested += ToastNotification_DismissRequested;

                _snackbarBeingConstructed = true;

                // Dropping a finished snackbar also unhooks its notification, so neither the
                // lookup nor the event still references it.
                while (_snackBars.TryPeek(out var oldSnackBar) && !oldSnackBar.IsShownOrQueued)
                {
                    if (_snackBarLookUp.TryRemove(oldSnackBar, out var oldToastNotification))
                    {
                        oldToastNotification.DismissRequested -= ToastNotification_DismissRequested;
                    }

                    _snackBars.TryDequeue(out _);
                }

                _snackBars.Enqueue(snackbar);
                _snackBarLookUp.TryAdd(snackbar, toastNotification);

                // When the navigation bar background view exists, anchoring to it keeps the
                // snackbar above it.
                var button = activity.FindViewById(Android.Resource.Id.NavigationBarBackground);

                if (button != null)
                {
                    snackbar.SetAnchorView(button);
                }

                snackbar
                    .View
                    .FindViewById<TextView>(Resource.Id.snackbar_text)
                    .SetMaxLines(3);

                snackbar.Show();

                _snackbarBeingConstructed = false;
            }).ConfigureAwait(false);
        }

        private void ToastNotification_DismissRequested(object sender, EventArgs e)
        {
            var toastNotification = (ToastNotification)sender;

            toastNotification.DismissRequested -= ToastNotification_DismissRequested;

            if (_snackBars.TryPeek(out var snackbar))
            {
                if (snackbar.IsShown)
                {
                    snackbar.Dismiss();
                }
            }
        }
    }
}
