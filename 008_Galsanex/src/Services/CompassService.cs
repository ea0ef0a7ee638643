/*
 * Wraps the Xamarin.Essentials compass behind ICompass. Start subscribes to native readings and
 * starts the sensor at the mapped speed. Each native reading is converted to a CompassReadingData
 * and republished through ReadingChanged, and Stop detaches the handler and halts the sensor.
 * Monitoring state is read from the static native compass, so any other user of that API shares
 * it. If the sensor fails to start, the service is marked unsupported and no exception is thrown.
 */
using System;
using LorroMex.Logging;
using Galsanex.Ioc;
using Xamarin.Essentials;
using ICompass = Galsanex.Ioc.ICompass;
using NativeCompass = Xamarin.Essentials.Compass;
namespace Galsanex.Services
{
    public class CompassService : ICompass
    {
        public CompassService(IApplication app, ILogger logger)
        {
            App = app;
            Logger = logger;
        }

        public IApplication App { get; }

        public ILogger Logger { get; }

        // https://github.com/xamarin/Essentials/issues/929
        public bool IsSupported { get; private set; } = true;

        public bool IsMonitoring => NativeCompass.IsMonitoring;

        public CompassReadingData LastReceivedReading { get; private set; }

        public void Start(CompassUpdateRate rate, bool applyLowPassFilter = true)
        {
            // Stopping first also removes the earlier handler, so the subscription below does not
            // deliver each reading twice.
            if (IsMonitoring)
            {
                Logger.Warn("Compass was previously being monitored. Reattaching");
                Stop();
            }

            try
            {
                NativeCompass.ReadingChanged += OnReadingChanged;
                NativeCompass.Start(ToSensorSpeed(rate), applyLowPassFilter);
                Logger.Debug("Started compass " + rate);
            }
            catch (Exception ex)
            {
                IsSupported = false;
                Logger.Error("Failed to start compass", ex);
            }
        }

        public void Stop()
        {
            Logger.Debug("Stopping compass");

            NativeCompass.ReadingChanged -= OnReadingChanged;
            NativeCompass.Stop();

            // If the native compass still reports monitoring after the first Stop, the stop is
            // repeated through App.InvokeOnUI.
            if (IsMonitoring)
            {
                Logger.Warn("Stopping compass from UI thread");
                App.InvokeOnUI(NativeCompass.Stop);
            }
        }

        public event EventHandler<CompassReadingChangedEventArgs> ReadingChanged;

        protected virtual void RaiseReadingChanged(CompassReadingData readingData)
        {
            var args = new CompassReadingChangedEventArgs(readingData);

            // Cache the last received reading for double checking the event is
            // not being called to soon.
            LastReceivedReading = args.Reading;
            ReadingChanged?.Invoke(this, args);
        }

        /// <summary>
        /// UI maps to SensorSpeed.UI and Default to Default. An unlisted rate throws.
        /// </summary>
        private SensorSpeed ToSensorSpeed(CompassUpdateRate rate)
        {
            switch (rate)
            {
                case CompassUpdateRate.Default:
                    return SensorSpeed.Default;
                case CompassUpdateRate.UI:
                    return SensorSpeed.UI;
                case CompassUpdateRate.Game:
                    return SensorSpeed.Game;
                case CompassUpdateRate.Fastest:
                    return SensorSpeed.Fastest;
                default:
                    throw new ArgumentOutOfRangeException(nameof(rate), rate, null);
            }
        }

        /// <summary>
        /// Only the magnetic-north heading is carried over. Accuracy is always reported as High,
        /// whatever the native reading says.
        /// </summary>
        private void OnReadingChanged(object sender, CompassChangedEventArgs e)
        {
            var reading = new CompassReadingData(
                e.Reading.HeadingMagneticNorth,
                SensorReadingAccuracy.High);

            RaiseReadingChanged(reading);
        }
    }
}
