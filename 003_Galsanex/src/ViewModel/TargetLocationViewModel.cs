/*
 * Holds the latest GnssPosition as a change-notifying property for ICurrentLocation consumers and
 * records whether the object has been disposed.
 */
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.ApplicationInsights;
using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel
{
    public class TargetLocationViewModel : ViewModelBase, ICurrentLocation
    {
        private GnssPosition _currentLocation;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // IsDisposed is set only on explicit disposal, not when Dispose is reached with
            // disposing false.
            if (!disposing)
                return;
            IsDisposed = true;
        }
        public GnssPosition CurrentLocation
        {
            get => _currentLocation;
            set => SetProperty(ref _currentLocation, value);
        }

        /// <inheritdoc />
        public bool IsDisposed { get; private set; }
    }
}
