/*
 * Mirrors a shared app-wide progress value onto a marked ProgressBar on a page. Setting IsEnabled
 * on a page attaches or removes the behavior. Once attached, the behavior registers with one
 * static helper shared by all instances and receives progress updates through UpdateProgress. The
 * last update is kept so that a marked bar added later, or marked again, is brought up to date at
 * once. Bar changes run on the main thread, and Disable keeps the bar hidden until Enable.
 */
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.ComponentModel;
using Galsanex.Views.Effects;
using Mvvm.Core;

namespace Galsanex.Views.Behaviors
{
    public sealed class AppProgressBehavior : BindableBehavior<Page>, AppProgressHelper.IAsyncProgressNotifier
    {
        /// <summary>
        /// Attached to a ProgressBar to mark it as the bar that shows app progress; the bar is
        /// visible only while this is true.
        /// </summary>
        public static readonly BindableProperty SyncAppProgressProperty =
           BindableProperty.CreateAttached(propertyName: "SyncAppProgress",
                                           returnType: typeof(bool),
                                           declaringType: typeof(AppProgressBehavior),
                                           defaultValue: false);

        /// <summary>
        /// Attached to a Page; its change handler adds or removes this behavior, and it has no
        /// effect on other element types.
        /// </summary>
        public static readonly BindableProperty IsEnabledProperty =
           BindableProperty.CreateAttached(propertyName: "IsEnabled",
                                           returnType: typeof(bool),
                                           declaringType: typeof(AppProgressBehavior),
                                           defaultValue: false,
                                           propertyChanged: WhenIsEnabledChanges);


        /// <summary>
        /// Most recent update, replayed when the target bar changes; null keeps the bar hidden.
        /// </summary>
        Progress _lastProgress;
        ProgressBar _progressBar;
        /// <summary>
        /// Starts true, so a newly attached behavior shows progress until Disable is called.
        /// </summary>
        bool _enabled = true;

        /// <summary>
        /// Static, so one helper serves every page; each instance adds itself on attach and removes
        /// itself on detach.
        /// </summary>
        static readonly AppProgressHelper ProgressHelper = new AppProgressHelper();

        public static bool GetIsEnabled(BindableObject bindable)
        {
            if (bindable is null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            return (bool)bindable.GetValue(IsEnabledProperty);
        }

        public static bool GetSyncAppProgress(BindableObject bindable)
        {
            if (bindable is null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            return (bool)bindable.GetValue(SyncAppProgressProperty);
        }

        public static void SetIsEnabled(BindableObject bindable, bool value)
        {
            if (bindable is null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            bindable.SetValue(IsEnabledProperty, value);
        }
        public static void SetSyncAppProgress(BindableObject bindable, bool value)
        {
            if (bindable is null)
            {
                throw new ArgumentNullException(nameof(bindable));
            }

            bindable.SetValue(SyncAppProgressProperty, value);
        }

        static void WhenIsEnabledChanges(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (!(bindable is Page page))
            {
                return;
            }

            if ((bool)newvalue)
            {
                page.GetOrAddBehavior<AppProgressBehavior>();
            }
            else
            {
                page.RemoveBehavior<AppProgressBehavior>();
            }
        }

        /// <summary>
        /// The early return makes repeated calls harmless; UpdateProgressBar(null) yields an
        /// invisible bar and is queued on the main thread.
        /// </summary>
        public void Disable()
        {
            if (!_enabled)
            {
                return;
            }

            _enabled = false;

            Dispatcher.BeginInvokeOnMainThread(() => 
            {
                UpdateProgressBar(null);
            });
        }

        /// <summary>
        /// Nothing is redrawn here; the bar is brought up to date through the shared helper's
        /// Refresh.
        /// </summary>
        public void Enable()
        {
            if (_enabled)
            {
                return;
            }

            _enabled = true;
            ProgressHelper.Refresh();
        }

        protected override void OnAttachedTo(Page bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.DescendantAdded += WhenDescendantIsAdded;
            // Only the page's logical children are searched, filtered by the SyncAppProgress flag;
            // deeper bars and bars added later arrive through DescendantAdded.
            _progressBar = bindable.LogicalChildren.OfType<ProgressBar>().FirstOrDefault(GetSyncAppProgress);
            ProgressHelper.AddNotifier(this);
        }

        protected override void OnDetachingFrom(Page bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.DescendantAdded -= WhenDescendantIsAdded;
            // Unregistering first stops further updates before the bar is hidden and unhooked.
            ProgressHelper.RemoveNotifier(this);

            if (_progressBar != null)
            {
                _progressBar.IsVisible = false;
                _progressBar.PropertyChanged -= WhenProgressBarPropertyChanges;
            }
        }

        void UpdateProgressBar(Progress progress)
        {
            if (_progressBar is null)
            {
                return;
            }

            // The bar shows only when syncing is enabled, an update exists and the bar is still
            // marked; after Disable it is hidden and reset.
            var isVisible = _enabled && !(progress is null) && GetSyncAppProgress(_progressBar);

            if (_progressBar.IsVisible != isVisible)
            {
                _progressBar.IsVisible = isVisible;
            }

            if (isVisible)
            {
                IndeterminateProgressEffect.SetIsIndeterminate(_progressBar, progress.IsIndeterminate);
                // Percent is scaled to the 0..1 range used by ProgressBar and clamped at zero: 45
                // gives 0.45, and -10 gives 0.
                _progressBar.Progress = Math.Max(0, progress.ProgressPercentage / 100D);
            }
            else
            {
                _progressBar.Progress = 0;
                IndeterminateProgressEffect.SetIsIndeterminate(_progressBar, false);
            }
        }

        void WhenDescendantIsAdded(object sender, ElementEventArgs e)
        {
            // A newly added marked bar replaces the current one: the old bar is unhooked and
            // hidden, and the new one is hooked and given the last progress at once.
            if (e.Element is ProgressBar progressBar && GetSyncAppProgress(progressBar))
            {
                if (_progressBar != null)
                {
                    _progressBar.PropertyChanged -= WhenProgressBarPropertyChanges;
                    _progressBar.IsVisible = false;
                }

                _progressBar = progressBar;
                _progressBar.PropertyChanged += WhenProgressBarPropertyChanges;
                UpdateProgressBar(_lastProgress);
            }
        }

        void WhenProgressBarPropertyChanges(object sender, PropertyChangedEventArgs e)
        {
            // Only SyncAppProgress changes matter; the refresh is queued on the main thread, so
            // marking or unmarking the bar shows or hides it with the last progress.
            if (e.PropertyName == SyncAppProgressProperty.PropertyName)
            {
                Dispatcher.BeginInvokeOnMainThread(() => 
                {
                    UpdateProgressBar(_lastProgress);
                });
            }
        }

        public async ValueTask UpdateProgress(Progress progress)
        {
            _lastProgress = progress;

            // Progress is stored before the thread check so that later bar changes replay it; off
            // the main thread the update is marshalled and awaited.
            if (MainThread.IsMainThread)
            {
                UpdateProgressBar(progress);
            }
            else
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    UpdateProgressBar(progress);
                }).ConfigureAwait(false);
            }
        }
    }
}
