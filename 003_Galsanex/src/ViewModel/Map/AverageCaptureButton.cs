/*
 * Drives a map toggle button that collects GNSS positions while it is selected and, when toggled
 * off, turns them into one averaged position that is captured as a point. Selecting first checks
 * that the map's locator is listening, and shows a GNSS configuration prompt if it is not.
 * Otherwise the toggle starts or stops averaging. Starting gets an averager from the locator and
 * launches an unawaited loop that refreshes the status text and the button label every half second
 * while IsSelected stays true. Stopping completes the average, hands it to the first
 * MovePointButton among the parent's buttons, and clears the averager.
 */
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;


namespace Galsanex.ViewModel.Map {
    public class AverageCaptureButton : MapFeatureButton {

        private readonly IGnssPositionFilter _positionFilter;
        private GnssPositionAverager? _averager;


        public AverageCaptureButton(MapFeatureViewModel parent, IGnssPositionFilter positionFilter) : base(parent, StringResources.MapFeature_AverageButton, AppIcon.Barcode) {
            _positionFilter = positionFilter ?? throw new ArgumentNullException(nameof(positionFilter));
        }


        /// <summary>
        /// Builds a new list on each read. With no averager running, before a start or after a
        /// stop, it is empty, so Invalidate falls back to the plain stop text.
        /// </summary>
        public IReadOnlyList<GnssPosition> Positions => _averager?.Positions?.ToList() ?? Array.Empty<GnssPosition>().ToList();


        protected override async Task OnSelect() {
            //We have no GeoLocator
            if (this.Map.GeoLocator?.IsListening != true) {
                //Prompt the user to configure GNSS
                GnssConfigurationMessage configureGnss = new();
                await configureGnss.Show().ConfigureAwait(false);
                return;
            }

            // The toggle happens only after the listening check, so a tap without a listening
            // locator leaves the button's state unchanged.
            IsSelected = !IsSelected;
            Map.ShowAutomatedCaptureSettings = IsSelected;
            Map.AutomatedCaptureSettings.SupportsTimeOrDistanceCriteria = false;

            if (IsSelected) {
                await OnStart().ConfigureAwait(false);
            }
            else {
                await OnStop().ConfigureAwait(false);
            }
        }

        public override void Invalidate() {
            if (IsSelected) {
                Icon = AppIcon.Stop;
                var count = this.Positions.Count;
                // Example: with 12 positions collected, the stop label is formatted with 12; with
                // none, it uses the plain stop text.
                Text = count > 0 ? string.Format(StringResources.MapFeature_StopCountFormat, count) : StringResources.MapFeature_StopButton;
            }
            else {
                Icon = AppIcon.Barcode;
                Text = StringResources.MapFeature_AverageGpsButton;
            }
        }

        protected async Task OnStart() {
            var bannerPresenter = new GnssPositionFilterBannerPresenter(this._positionFilter);
            var averager = this._averager = await GeoLocator!.StartAveraging(bannerPresenter).ConfigureAwait(false);

            Map.AutomatedCaptureSettings.SupportsTimeOrDistanceCriteria = false;

            // The polling loop is not awaited, so the select command is free again for the tap
            // that stops averaging.
            PollAveraging(averager, bannerPresenter).SafeFireAndForget(Logger);
        }

        private async Task PollAveraging(GnssPositionAverager averager, GnssPositionFilterBannerPresenter bannerPresenter) {
            // The banner presenter is disposed when the polling loop ends.
            using var _ = bannerPresenter;

            //While the user hasn't selected a different method...
            while (IsSelected) {
                //Wait a half second
                await Task.Delay(500);

                var elapsed = averager.ElapsedAveragingTime;
                // Hours are shown only once an hour has passed: 75 seconds shows as 01:15, and
                // 3700 seconds as 01:01:40.
                var elapsedStr = elapsed.Hours > 0 ? $"{elapsed:hh\\:mm\\:ss}" : $"{elapsed:mm\\:ss}";

                Map.AutomatedCaptureSettings.StatusText = string.Format(StringResources.MapFeature_AveragingStatusFormat, Positions?.Count, elapsedStr);
                Invalidate();
            }
        }

        protected async Task OnStop() {
            try {
                //Prepare acquired positions into an averaged position
                var averaged = await _averager!.CompleteAveraging().ConfigureAwait(false);
                // A null result skips the capture, but the status text is still cleared
                // afterwards.
                if (averaged != null) {
                    Logger.LogInformation("Averaged {Count} positions", Positions.Count);

                    //Capture the averaged location as a marker
                    await Parent.MappingButtons.OfType<MovePointButton>()
                        .First()
                        .CapturePoint(averaged)
                        .ConfigureAwait(false);
                }

                Map.AutomatedCaptureSettings.StatusText = null;
            }
            finally {
                _averager = null;
            }
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);

            if (disposing) {
                Map.AutomatedCaptureSettings.StatusText = null;
                // Clearing IsSelected also ends the polling loop of a running average.
                IsSelected = false;
                _averager?.Dispose();
            }
        }
    }
}
