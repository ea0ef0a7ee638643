/*
 * Keeps a bindable copy of the latest position reported by an IGeoLocator and hands it to a
 * caller-supplied callback on request. The constructor subscribes to PositionChanged and then
 * seeds state from the last received position. Each update goes through SetCurrentPosition, which
 * assigns CurrentPosition on the UI thread when an app instance exists. The assignment then
 * refreshes the derived display strings and the command's availability. Dispose unsubscribes, and
 * later updates are ignored.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Georeferencing;

public class GpsCaptureViewModel : ViewModelBase
{
    #region FIELDS

    private readonly IGeoLocator _geoLocator;
    private readonly Action<GnssPosition> _placePosition;
    private GnssPosition? _currentPosition;
    private bool _isDisposed;
    private RelayCommand? _placeCommand;

    #endregion // FIELDS

    #region CONSTRUCTORS

    public GpsCaptureViewModel(IGeoLocator geoLocator, Action<GnssPosition> placePosition)
    {
        _geoLocator = geoLocator ?? throw new ArgumentNullException(nameof(geoLocator));
        _placePosition = placePosition ?? throw new ArgumentNullException(nameof(placePosition));
        _geoLocator.PositionChanged += OnPositionChanged;
        // Seeding lets the view show a position right away instead of waiting for the next
        // PositionChanged event.
        SetCurrentPosition(geoLocator.LastReceivedPosition);
    }

    #endregion // CONSTRUCTORS

    #region PROPERTIES

    public GnssPosition? CurrentPosition
    {
        get => _currentPosition;
        private set
        {
            // The dependent notifications fire only when the value actually changed, because these
            // computed properties have no backing fields and derive entirely from CurrentPosition.
            if (SetProperty(ref _currentPosition, value))
            {
                OnPropertyChanged(nameof(HasFix));
                OnPropertyChanged(nameof(PositionDisplay));
                OnPropertyChanged(nameof(AccuracyDisplay));
                OnPropertyChanged(nameof(SatellitesDisplay));
                OnPropertyChanged(nameof(HasSatelliteCount));
                PlaceCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasFix => CurrentPosition.IsUsableFix();

    public string PositionDisplay => CurrentPosition is not null
        ? $"{CurrentPosition.Latitude:F5}, {CurrentPosition.Longitude:F5}"
        : StringResources.GcpGpsNoFix;

    /// <summary>
    /// A horizontal error of 4.27 shows as "±4.3 m". A missing position, accuracy or error shows a
    /// dash.
    /// </summary>
    public string AccuracyDisplay => CurrentPosition?.Accuracy?.EstimatedHorizontalError is { } horizontalError
        ? $"±{horizontalError:F1} m"
        : "—";

    /// <summary>
    /// A null position or count, or a count of zero, gives false because the lifted comparison with
    /// null is false.
    /// </summary>
    public bool HasSatelliteCount => CurrentPosition?.SatellitesInFix > 0;

    public string SatellitesDisplay => CurrentPosition?.SatellitesInFix is { } satelliteCount and > 0
        ? satelliteCount.ToString(System.Globalization.CultureInfo.CurrentCulture)
        : "—";

    public RelayCommand PlaceCommand => _placeCommand ??= new RelayCommand(Place, () => HasFix);

    #endregion // PROPERTIES

    #region DISPOSE METHODS

    protected override void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls unsubscribe only once.
        if (disposing && !_isDisposed)
        {
            _isDisposed = true;
            _geoLocator.PositionChanged -= OnPositionChanged;
        }

        base.Dispose(disposing);
    }

    #endregion // DISPOSE METHODS

    #region METHODS

    private void Place()
    {
        // HasFix is checked again because Execute can be called without consulting CanExecute.
        if (CurrentPosition is { } position && HasFix)
            _placePosition(position);
    }

    #endregion // METHODS

    #region EVENT HANDLERS

    private void OnPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
    {
        SetCurrentPosition(e.Position);
    }

    private void SetCurrentPosition(GnssPosition? position)
    {
        // Without a current app instance, the assignment happens synchronously on the calling
        // thread.
        if (System.Mvvm.Current is not { } app)
        {
            if (!_isDisposed)
                CurrentPosition = position;
            return;
        }

        app.BeginInvokeOnUI(() =>
        {
            // The disposal check is repeated here because the queued callback may run after
            // Dispose.
            if (!_isDisposed)
                CurrentPosition = position;
        });
    }

    #endregion // EVENT HANDLERS
}
