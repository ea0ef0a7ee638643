using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using AsyncAwaitBestPractices;
using Xamarin.Essentials;
using Xamarin.Forms;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace Galsanex.Views.Behaviors
{
    /// <summary>
    ///     Support for exposing various display metrics for the device. Defines bindable properties to allow for consumption
    ///     within a View.
    /// </summary>
    public sealed class DisplayMetricsBehavior : Behavior
    {
        /// <summary>
        /// Static, so every instance reports the same main display values.
        /// </summary>
        private static DisplayInfo _displayInfo;

        // ReSharper disable once FieldCanBeMadeReadOnly.Global
        // it needs to be read/writable by the weak lambda. updating this with the readonly does not update the bound view
        internal static double _displayWidth;

        // ReSharper disable once FieldCanBeMadeReadOnly.Global
        // it needs to be read/writable by the weak lambda. updating this with the readonly does not update the bound view
        internal static double _displayHeight;

        /// <summary>
        /// A weak manager keeps the static event from holding attached behaviors alive through
        /// their handlers.
        /// </summary>
        private static readonly WeakEventManager EventManager = new WeakEventManager();

        /// <summary>
        /// Runs once on first use. StartWith reads the metrics before any change event arrives. The
        /// subscription is never disposed and lasts as long as the process.
        /// </summary>
        static DisplayMetricsBehavior()
        {
            Observable.FromEventPattern<DisplayInfoChangedEventArgs>(h => DeviceDisplay.MainDisplayInfoChanged += h,
                    h => DeviceDisplay.MainDisplayInfoChanged -= h)
                .Select(a => new Unit())
                .StartWith(new Unit()) // set up initial state
                .Subscribe(_ => UpdateDisplayInfo());
        }

        /// <summary>
        /// The name passed to RaiseEvent in UpdateDisplayInfo must match this event's name.
        /// </summary>
        private static event EventHandler InternalDisplayInfoChanged
        {
            add => EventManager.AddEventHandler(value);
            remove => EventManager.RemoveEventHandler(value);
        }

        /// <summary>
        ///     Gets the current display info as per <see cref="Xamarin.Essentials.DeviceDisplay"/>
        /// </summary>
        public DisplayInfo DisplayInfo => _displayInfo;
        /// <summary>
        ///     Gets the display width as derived from the current
        ///     <see cref="Xamarin.Essentials.DeviceDisplay.MainDisplayInfo"/> (device independent(
        /// </summary>
        public double DisplayWidth => _displayWidth;
        /// <summary>
        ///     Gets the display height as derived from the current
        ///     <see cref="Xamarin.Essentials.DeviceDisplay.MainDisplayInfo"/> (device independent)
        /// </summary>
        public double DisplayHeight => _displayHeight;
        /// <summary>
        ///     Event to register if you want to do some extra processing when the device metrics change
        /// </summary>
        public event EventHandler DisplayInfoChanged;

        /// <inheritdoc />
        protected override void OnAttachedTo(BindableObject bindable)
        {
            base.OnAttachedTo(bindable);
            // Only attached instances raise DisplayInfoChanged.
            InternalDisplayInfoChanged += HandleDisplayInfoChanged;
        }

        /// <inheritdoc />
        protected override void OnDetachingFrom(BindableObject bindable)
        {
            InternalDisplayInfoChanged -= HandleDisplayInfoChanged;
            base.OnDetachingFrom(bindable);
        }

        /// <summary>
        /// Re-raised with this instance as sender, because the static event is raised with a null
        /// sender.
        /// </summary>
        private void HandleDisplayInfoChanged(object sender, EventArgs e)
        {
            DisplayInfoChanged?.Invoke(this, EventArgs.Empty);
        }

        private static void UpdateDisplayInfo()
        {
            _displayInfo = DeviceDisplay.MainDisplayInfo;
            // Converts pixels to device-independent units; for example, a width of 1080 at a
            // density of 2.625 gives about 411.4.
            _displayHeight = _displayInfo.Height / _displayInfo.Density;
            _displayWidth = _displayInfo.Width / _displayInfo.Density;
            // Raised only after all three fields are updated, so handlers read the new values.
            EventManager.RaiseEvent(null, EventArgs.Empty, nameof(InternalDisplayInfoChanged));
        }
    }
}
