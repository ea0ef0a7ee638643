/*
 * Keeps one banner notification on show at a time, picked from a priority queue that is fed by the
 * hub's banner requests. Each request puts the shown banner back in the queue with the new one and
 * then shows the next banner that is not dismissed. Handlers for action commands, changes and
 * dismiss requests are attached when a request arrives and detached when a dismissed banner is
 * skipped or the shown banner is dismissed. The queue and the shown banner change only under
 * _queueLock.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// ViewModel controlling the Banner
    /// </summary>
    public class BannerViewModel
        : Mvvm.Core.ViewModel.ViewModel
    {
        readonly ILogger _logger;

        BannerNotification _banner;
        readonly object _queueLock = new object();
        /// <summary>
        /// PriorityQueue dequeues the smallest tuple, so the lowest NotificationPriority value
        /// comes first, and within equal priority the earlier timestamp wins.
        /// </summary>
        readonly PriorityQueue<BannerNotification, (NotificationPriority, DateTime)> _queueNotifications =
            new PriorityQueue<BannerNotification, (NotificationPriority, DateTime)>();

        #region Constructors

        public BannerViewModel(
            ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            NotificationHub.BannerNotificationRequest += WhenBannerRequestReceived;

            // The hub event is reached through its type, so its subscription would keep this view
            // model alive until it is removed when the view model is disposed.
            Disposable.Create(
                () =>
                {
                    NotificationHub.BannerNotificationRequest -= WhenBannerRequestReceived;
                })
                .DisposeWith(this);
        }

        #endregion

        #region Properties

        public BannerNotification Banner
        {
            get { return _banner; }
            private set { Set(ref this._banner, value); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Dequeues until it finds a banner that is not dismissed, or returns null once the queue
        /// is empty, and detaches each dismissed banner it skips. Both callers hold _queueLock.
        /// </summary>
        BannerNotification GetNextBanner()
        {
            BannerNotification next = null;

            do
            {
                if (next != null)
                {
                    DetachBanner(next);
                }

                next = _queueNotifications.Count > 0 ? _queueNotifications.Dequeue() : null;
            } while (next is { IsDismissed: true });

            return next;
        }

        void WhenBannerRequestReceived(object sender, NotificationEventArgs<BannerNotification> e)
        {
            if (e.Notification.Severity == NotificationSeverity.Error || e.Notification.Severity == NotificationSeverity.Warning)
            {
                _logger.Warn($"BANNER {e.Notification.Severity}: {e.Notification.Message}");
            }
            else
            {
                _logger.Debug($"BANNER {e.Notification.Severity}: {e.Notification.Message}");
            }

            lock (_queueLock)
            {
                // The shown banner was taken out of the queue when it was picked, so putting it
                // back lets it compete again. For example, if the shown banner has priority 1 and
                // the new one has 0, the new one is shown and the old one waits.
                if (Banner != null)
                {
                    // Put current banner back in the queue
                    _queueNotifications.Enqueue(Banner, (Banner.Priority, Banner.TimeStamp));
                }
                // Add new request to the queue
                _queueNotifications.Enqueue(e.Notification, (e.Notification.Priority, e.Notification.TimeStamp));
                // The new banner gets its handlers before selection. If it is already dismissed,
                // GetNextBanner detaches it again.
                AttachBanner(e.Notification);
                var next = GetNextBanner();
                // Skips the property update when the same banner wins again.
                if (Banner != next)
                {
                    Banner = next;
                }
            }
        }

        void AttachBanner(BannerNotification banner)
        {
            if (banner == null)
            {
                return;
            }

            if (banner.Action != null)
            {
                banner.Action.CommandExecuted += WhenActionExecuted;
            }

            if (banner.Action2 != null)
            {
                banner.Action2.CommandExecuted += WhenActionExecuted;
            }

            banner.Changed += WhenBannerChanges;
            banner.DismissRequested += WhenDismissRequested;
        }

        void WhenBannerChanges(object sender, EventArgs e)
        {
            // Changes on any attached banner, shown or queued, raise Banner.
            RaisePropertyChanged(nameof(Banner));
        }

        void WhenActionExecuted(object sender, EventArgs e)
        {
            // Action and Action2 share this handler, and the sender is the action itself.
            if (!(sender is NotificationAction action))
            {
                return;
            }
            _logger.Info($"User selected '{action.Caption}' on banner '{action.Notification?.Message}'");
        }

        void DetachBanner(BannerNotification banner)
        {
            if (banner == null)
            {
                return;
            }

            if (banner.Action != null)
            {
                banner.Action.CommandExecuted -= WhenActionExecuted;
            }

            if (banner.Action2 != null)
            {
                banner.Action2.CommandExecuted -= WhenActionExecuted;
            }

            banner.Changed -= WhenBannerChanges;
            banner.DismissRequested -= WhenDismissRequested;
        }

        void WhenDismissRequested(object sender, EventArgs e)
        {
            if (!(sender is BannerNotification banner))
            {
                return;
            }

            lock (_queueLock)
            {
                // Dismissals of queued banners are ignored here, because GetNextBanner drops them
                // later through IsDismissed.
                if (Banner != banner)
                {
                    return;
                }

                // The shown banner is not in the queue, so it cannot come back as next.
                var next = GetNextBanner();
                if (Banner != null)
                {
                    DetachBanner(Banner);
                }
                Banner = next;
            }
        }

        #endregion
    }
}
