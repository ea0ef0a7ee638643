/*
 * Drives a screen that lists geoid models already on the device and models available online, and
 * lets the user search both lists, filter online models by the current GNSS position, download,
 * import from a file, delete, or, in selection mode, pick one and return it through the screen
 * message. Two unfiltered, name-sorted lists are loaded from the geoid library, and
 * InvalidateSearch derives the displayed lists from them using the search text and the location
 * flag. OnAppearing must run first: it reads selection mode, takes a position, subscribes to
 * position updates and loads both lists, and OnDisappearing unsubscribes.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.Input;
using DynamicData.Binding;
using DorneBex.Core.IO;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Geoids;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Utils;

namespace Galsanex.ViewModel.Configuration;

public class ManageGeoidsViewModel : ScreenViewModel<ManageGeoidsMessage>
{
    private readonly ILogger _logger;

    private readonly IGeoidLibrary _geoidLibrary;

    private readonly IFilePickerService _filePickerService;
        
    private readonly IGeoLocator _geoLocator;

    private AsyncRelayCommand? _backCommand;
    private RelayCommand? _clearSearchCommand;
    /// <summary>
    /// The constructor assigns this through DownloadedGeoids before anything reads it, which is
    /// what the null! initializer relies on.
    /// </summary>
    private List<GeoidInfo> _downloadedGeoids = null!;
    /// <summary>
    /// Dialog for the download in progress; the progress callback reads this field, so setting it
    /// back to null in DownloadGeoidAsync's finally makes later reports do nothing.
    /// </summary>
    private ProgressMessage? _downloadProgress;
    private bool _filterOnlineGeoidsByCurrentLocation;
    /// <summary>
    /// Set by OnAppearing and by every PositionChanged event; while null, the location filter
    /// cannot be switched on.
    /// </summary>
    private GnssPosition? _lastPosition;
    /// <summary>
    /// The unfiltered, sorted lists that InvalidateSearch reads; the displayed lists are either
    /// these same instances or filtered copies of them.
    /// </summary>
    private List<GeoidInfo> _originalDownloadedGeoids;
    private List<GeoidInfo> _originalOnlineGeoids;
    private List<GeoidInfo> _onlineGeoids = null!;
    private AsyncRelayCommand? _openGeoidFilePickerCommand;
    private GeoidInfo? _selectedDownloadedGeoid;
    private GeoidInfo? _selectedOnlineGeoid;
    private AsyncRelayCommand? _actionSelectedGeoidCommand;
    private AsyncRelayCommand? _deleteSelectedGeoidCommand;
    private RelayCommand? _toggleFilterByCurrentLocationCommand;
    private string _searchText = string.Empty;

    public ManageGeoidsViewModel(ILogger logger, IGeoidLibrary geoidLibrary,
        IFilePickerService filePickerService, IGeoLocator geoLocator, IApplication application)
    {
        Application = application;
        _logger = logger;
        _geoidLibrary = geoidLibrary;
        _filePickerService = filePickerService;
        _geoLocator = geoLocator;
        _originalDownloadedGeoids = new List<GeoidInfo>();
        _originalOnlineGeoids = new List<GeoidInfo>();
        DownloadedGeoids = new List<GeoidInfo>();
        OnlineGeoids = new List<GeoidInfo>();

        // Filtering runs only once the text has stayed unchanged for 300 ms, so typing several
        // characters quickly causes one filter pass; the subscription is disposed together with
        // this view model.
        this.WhenPropertyChanged(v => v.SearchText)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .Subscribe(OnThrottledSearchTextChanged)
            .DisposeWith(this);
    }

    public IApplication Application { get; }

    public AsyncRelayCommand BackCommand =>
        _backCommand ??= new AsyncRelayCommand(GoBackAsync);

    public RelayCommand ClearSearchCommand =>
        _clearSearchCommand ??= new RelayCommand(() => SearchText = string.Empty);

    public List<GeoidInfo> DownloadedGeoids
    {
        get => _downloadedGeoids;
        set => SetProperty(ref _downloadedGeoids, value);
    }

    public bool FilterOnlineGeoidsByCurrentLocation
    {
        get => _filterOnlineGeoidsByCurrentLocation;
        set
        {
            // Each refusal raises PropertyChanged without changing the field, so a bound toggle
            // falls back to the stored value; the listening check comes before the position check.
            if (value && !_geoLocator.IsListening)
            {
                ToastNotification.ShowWarning(StringResources.ManageGeoids_ConnectToLocationSourceWarning)
                    .SafeFireAndForget(_logger);
                OnPropertyChanged(nameof(FilterOnlineGeoidsByCurrentLocation));
            }
            else if (value && _lastPosition == null)
            {
                ToastNotification.ShowWarning(StringResources.ManageGeoids_CouldNotDetermineLocationWarning)
                    .SafeFireAndForget(_logger);
                OnPropertyChanged(nameof(FilterOnlineGeoidsByCurrentLocation));
            }
            else if (SetProperty(ref _filterOnlineGeoidsByCurrentLocation, value))
            {
                InvalidateSearch();
            }
        }
    }

    public List<GeoidInfo> OnlineGeoids
    {
        get => _onlineGeoids;
        set => SetProperty(ref _onlineGeoids, value);
    }

    public AsyncRelayCommand OpenGeoidFilePickerCommand =>
        _openGeoidFilePickerCommand ??= new AsyncRelayCommand(OpenGeoidFilePickerAsync);

    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value);
    }

    public GeoidInfo? SelectedDownloadedGeoid
    {
        get => _selectedDownloadedGeoid;
        set
        {
            SetProperty(ref _selectedDownloadedGeoid, value);
            // Keeps at most one selection across both lists; the null check stops the two setters
            // from clearing each other in a loop.
            if (_selectedDownloadedGeoid != null) SelectedOnlineGeoid = null;
        }
    }

    public GeoidInfo? SelectedOnlineGeoid
    {
        get => _selectedOnlineGeoid;
        set
        {
            SetProperty(ref _selectedOnlineGeoid, value);
            if (_selectedOnlineGeoid != null) SelectedDownloadedGeoid = null;
        }
    }

    public AsyncRelayCommand ActionSelectedGeoidCommand =>
        _actionSelectedGeoidCommand ??= new AsyncRelayCommand(ActionSelectedGeoidAsync);

    public AsyncRelayCommand DeleteSelectedGeoidCommand =>
        _deleteSelectedGeoidCommand ??= new AsyncRelayCommand(PromptDeleteSelectedDownloadedGeoidAsync);

    /// <summary>
    /// Goes through the property setter, so the same location warnings apply when the toggle is
    /// refused.
    /// </summary>
    public RelayCommand ToggleFilterByCurrentLocationCommand =>
        _toggleFilterByCurrentLocationCommand ??=
            new RelayCommand(() => FilterOnlineGeoidsByCurrentLocation = !FilterOnlineGeoidsByCurrentLocation);

    public bool IsSelectionMode { get; private set; }

    /// <summary>
    /// Read live from the locator; OnAppearing is the only place that raises a change notification
    /// for it.
    /// </summary>
    public bool CanFilterByCurrentLocation => _geoLocator.IsListening;

    public override async Task OnAppearing(ManageGeoidsMessage message)
    {
        // Must be set before any action runs, since ActionSelectedGeoidAsync branches on it.
        IsSelectionMode = message.IsSelectionMode;
        OnPropertyChanged(nameof(CanFilterByCurrentLocation));

        await base.OnAppearing(message);

        var progressDialog = await ProgressMessage.ShowAsync();
        try
        {
            if (_geoLocator.IsListening)
            {
                try
                {
                    // Uses the cached fix if there is one, and otherwise waits up to 2 seconds for
                    // a fresh position.
                    _lastPosition = await _geoLocator.GetLastKnownLocationAsync()
                                    ?? await _geoLocator.GetPositionAsync(TimeSpan.FromSeconds(2));

                    if (_lastPosition != null)
                    {
                        // This may run InvalidateSearch before the lists are loaded; the call
                        // after the refreshes below does the real filtering.
                        FilterOnlineGeoidsByCurrentLocation = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not get current location to filter Geoids list.");
                }

                // Subscribed even when taking the position failed, as long as the locator is
                // listening; OnDisappearing removes the handler.
                _geoLocator.PositionChanged += GeoLocatorOnPositionChanged;
            }

            // The downloaded list must be loaded first, because IsInstalled checks
            // DownloadedGeoids to drop installed entries from the online list.
            await RefreshDownloadedGeoids();
            await RefreshOnlineGeoidsAsync();

            // Both refreshes replaced the displayed lists with unfiltered ones, so the search text
            // and location filter are applied again.
            InvalidateSearch();
        }
        finally
        {
            await progressDialog.Hide();
        }
    }

    public override Task OnDisappearing(ManageGeoidsMessage message, CancelEventArgs cancelEventArgs)
    {
        _geoLocator.PositionChanged -= GeoLocatorOnPositionChanged;
        return base.OnDisappearing(message, cancelEventArgs);
    }

    private void GeoLocatorOnPositionChanged(object? sender, GnssPositionReceivedEventArgs e)
    {
        _lastPosition = e.Position;
    }

    private void OnThrottledSearchTextChanged(PropertyValue<ManageGeoidsViewModel, string> obj)
    {
        InvalidateSearch();
    }

    private void InvalidateSearch()
    {
        // With no filters active, the displayed lists are the original instances themselves, not
        // copies.
        if (string.IsNullOrEmpty(SearchText) && !FilterOnlineGeoidsByCurrentLocation)
        {
            DownloadedGeoids = _originalDownloadedGeoids;
            OnlineGeoids = _originalOnlineGeoids;
        }
        else
        {
            var filteredDownloaded = _originalDownloadedGeoids.AsEnumerable();
            var filteredOnline = _originalOnlineGeoids.AsEnumerable();
            if (!string.IsNullOrEmpty(SearchText))
            {
                // The match is a case-insensitive substring test on the name, so a search of "egm"
                // matches a name such as "EGM96".
                var comparison = SearchText.ToLowerInvariant();
                filteredDownloaded =
                    filteredDownloaded.Where(geoid => geoid.Name.ToLowerInvariant().Contains(comparison));
                filteredOnline =
                    filteredOnline.Where(geoid => geoid.Name.ToLowerInvariant().Contains(comparison));
            }

            // The location filter narrows only the online list; downloaded models are shown
            // whatever the position.
            if (FilterOnlineGeoidsByCurrentLocation)
            {
                filteredOnline =
                    // Filter online geoids by current location
                    filteredOnline.Where(geoid => IsPositionWithinGeoid(geoid, _lastPosition));
            }

            // ToList evaluates the deferred Where chains once, and the new list instances make
            // SetProperty raise change notifications.
            DownloadedGeoids = filteredDownloaded.ToList();
            OnlineGeoids = filteredOnline.ToList();
        }
    }

    private async Task ActionSelectedGeoidAsync()
    {
        // In selection mode the action picks a geoid for the caller; otherwise it means delete for
        // a downloaded model and download for an online one, each behind a confirmation.
        if (IsSelectionMode)
        {
            await SelectGeoidAsync();
        }
        else
        {
            if (SelectedDownloadedGeoid != null)
            {
                await PromptDeleteSelectedDownloadedGeoidAsync();
            }
            else if (SelectedOnlineGeoid != null)
            {
                // The download starts only if the user chooses the default action; Cancel does
                // nothing.
                await UserNotification.Show(
                    string.Format(StringResources.ManageGeoids_DownloadConfirmation,
                        SelectedOnlineGeoid.Value.Name),
                    StringResources.ManageGeoids_DownloadGeoidTitle,
                    NotificationSeverity.Question, NotificationPriority.High,
                    NotificationAction.ForAction(DownloadSelectedOnlineGeoidAsync,
                        StringResources.ManageGeoids_DownloadButton, isDefaultAction: true),
                    NotificationAction.NoOp(StringResources.Cancel)
                );
            }
        }
    }

    /// <summary>
    /// A downloaded selection is returned at once; an online selection is downloaded without a
    /// confirmation first. Cancellation or failure returns early, which leaves the screen open and
    /// the message unchanged.
    /// </summary>
    private async Task SelectGeoidAsync()
    {
        if (SelectedDownloadedGeoid != null)
        {
            Message.SelectedGeoidModelId = SelectedDownloadedGeoid.Value.FileNameWithoutExtension;
            Message.SelectedGeoidModelName = SelectedDownloadedGeoid.Value.Name;
            await Message.Hide();
        }
        else if (SelectedOnlineGeoid != null)
        {
            var online = SelectedOnlineGeoid.Value;
            try
            {
                await DownloadGeoidAsync(online);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                await ToastNotification.ShowError(
                    string.Format(StringResources.ManageGeoids_DownloadFailedError, online.Name));
                return;
            }

            // Check if the geoid was successfully downloaded
            var downloaded = DownloadedGeoids
                .Where(g => g.FileNameWithoutExtension == online.FileNameWithoutExtension)
                .Cast<GeoidInfo?>()
                .FirstOrDefault();
            // DownloadedGeoids is the displayed list, and the download has just re-applied the
            // search text to it, so the new model may not be found there; the id then comes from
            // the online entry. Casting to a nullable type makes FirstOrDefault return null
            // instead of a default struct.
            Message.SelectedGeoidModelId = downloaded?.FileNameWithoutExtension ?? online.FileNameWithoutExtension;
            // The online name is also used when the downloaded entry has an empty name.
            Message.SelectedGeoidModelName = string.IsNullOrEmpty(downloaded?.Name) ? online.Name : downloaded.Value.Name;
            await Message.Hide();
        }
    }

    private async Task PromptDeleteSelectedDownloadedGeoidAsync()
    {
        // Does nothing when no downloaded model is selected, for example when the delete command
        // runs while an online model is selected.
        if (!SelectedDownloadedGeoid.HasValue) return;

        await UserNotification.Show(
            string.Format(StringResources.ManageGeoids_DeleteConfirmation,
                SelectedDownloadedGeoid.Value.Name),
            StringResources.ManageGeoids_DeleteGeoidTitle,
            NotificationSeverity.Question, NotificationPriority.High,
            NotificationAction.ForAction(DeleteSelectedDownloadedGeoidAsync,
                StringResources.Delete, isDefaultAction: true),
            NotificationAction.NoOp(StringResources.Cancel)
        );
    }

    private async Task DeleteSelectedDownloadedGeoidAsync()
    {
        // Runs from the confirmation dialog and relies on the selection still being set when the
        // user confirms.
        await DeleteGeoidAsync(SelectedDownloadedGeoid!.Value);
        SelectedDownloadedGeoid = null;
    }

    private async Task DownloadSelectedOnlineGeoidAsync()
    {
        try
        {
            // The selection is cleared only after a successful download; on failure it stays set,
            // and the error toast reads its name.
            await DownloadGeoidAsync(SelectedOnlineGeoid!.Value);
            SelectedOnlineGeoid = null;
        }
        catch (OperationCanceledException)
        {
            // User cancelled the download
        }
        catch (Exception)
        {
            await ToastNotification.ShowError(
                string.Format(StringResources.ManageGeoids_DownloadFailedError,
                    SelectedOnlineGeoid!.Value.Name));
        }
    }

    private async Task DownloadGeoidAsync(GeoidInfo geoid)
    {
        // This method owns the token source and passes it to the cancellable progress dialog, so
        // cancelling the dialog cancels the download; the source is disposed when the method
        // returns.
        using var cancellationTokenSource = new CancellationTokenSource();

        _downloadProgress = new ProgressMessage(
            string.Format(StringResources.ManageGeoids_DownloadingGeoidProgress, geoid.Name),
            Progress.None,
            true,
            cancellationTokenSource);
        await _downloadProgress.Show();

        try
        {
            var progress = new Progress<int>(percentage =>
            {
                // A reported value of 45 becomes Progress.FromPercentage(45) on the dialog; the
                // null-conditional skips reports that arrive after the dialog is gone.
                _downloadProgress?.UpdateProgress(Progress.FromPercentage(percentage));
            });

            await _geoidLibrary.DownloadAsync(geoid, progress, cancellationTokenSource.Token);
            // Both lists are reloaded and then filtered again, so the new model leaves the online
            // list (IsInstalled) and appears in the downloaded list.
            await RefreshDownloadedGeoids();
            await RefreshOnlineGeoidsAsync();
            InvalidateSearch();
        }
        catch (Exception ex) when (cancellationTokenSource.IsCancellationRequested)
        {
            // Any exception raised after cancellation was requested, whatever its type, is logged
            // and rethrown as OperationCanceledException, so callers treat it as a user
            // cancellation and not as a failure.
            _logger.LogInformation(ex, "Geoid download for '{geoid}' was cancelled by the user.", geoid.Name);
            throw new OperationCanceledException(cancellationTokenSource.Token);
        }
        finally
        {
            if (_downloadProgress != null)
            {
                await _downloadProgress.Hide();
                _downloadProgress = null;
            }
        }
    }

    private async Task OpenGeoidFilePickerAsync()
    {
        // The dialog is shown before the picker opens; the cancel path hides it separately,
        // because the try/finally starts only after a file was chosen.
        var progressDialog = await ProgressMessage.ShowAsync();

        FilePath? filePath = await _filePickerService.PickFile(
            string.Format(StringResources.ManageGeoids_PickGeoidFilePrompt,
                GeoidParser.GetPrintedSupportedExtensions()), FilePickerFilter.IsgGeoid);
        if (filePath == null)
        {
            await progressDialog.Hide();
            return;
        }

        try
        {
            try
            {
                progressDialog.UpdateStatus(
                    string.Format(StringResources.ManageGeoids_InstallingGeoidProgress, Path.GetFileName(filePath.FullPath)));

                // The file is loaded before it is imported, so a file that raises
                // NotSupportedException is reported and never imported; any other exception
                // propagates after the finally hides the dialog.
                await _geoidLibrary.LoadFromFileAsync(filePath.FullPath);
                _logger.LogDebug($"Selected local geoid model {filePath.Name}.");
                await _geoidLibrary.ImportFromFileAsync(filePath.FullPath);
                // Only the downloaded list is reloaded here, and it is shown unfiltered until the
                // next InvalidateSearch.
                await RefreshDownloadedGeoids();
            }
            catch (NotSupportedException)
            {
                var supportedTypes = GeoidParser.GetPrintedSupportedExtensions();
                await ToastNotification.ShowError(string.Format(
                    StringResources.ManageGeoids_UnsupportedGeoidFormatError,
                    Path.GetFileName(filePath.FullPath), supportedTypes));
            }
        }
        finally
        {
            await progressDialog.Hide();
        }
    }

    private async Task GoBackAsync()
    {
        await Message.Hide();
    }

    private async Task RefreshDownloadedGeoids()
    {
        // Sorting is by name using an ordinal, case-insensitive comparison.
        var downloadedGeoids = (await _geoidLibrary.GetDownloadedGeoidsAsync())
            .OrderBy(geoid => geoid.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The same instance serves as both the original and the displayed list.
        _originalDownloadedGeoids = downloadedGeoids;
        DownloadedGeoids = downloadedGeoids;
    }

    private async Task RefreshOnlineGeoidsAsync()
    {
        var geoids = await GetOnlineGeoidsAsync();

        // An empty result is taken to mean there is no connection; the toast is awaited and the
        // list is then set to empty.
        if (geoids.Count == 0)
        {
            await ToastNotification.Show(StringResources.ManageGeoids_ConnectToInternetNotification);
        }

        // Models that are already installed are dropped, so each model appears in at most one of
        // the two lists.
        _originalOnlineGeoids = geoids.Where(geoid => !IsInstalled(geoid))
            .OrderBy(geoid => geoid.Name, StringComparer.OrdinalIgnoreCase).ToList();
        OnlineGeoids = _originalOnlineGeoids;
    }

    private async Task DeleteGeoidAsync(GeoidInfo file)
    {
        var progressDialog = await ProgressMessage.ShowAsync();
        try
        {
            await _geoidLibrary.DeleteAsync(file);
            await RefreshDownloadedGeoids();
            await RefreshOnlineGeoidsAsync();
            InvalidateSearch();
        }
        finally
        {
            await progressDialog.Hide();
        }
    }

    /// <summary>
    /// A null position passes every geoid, so the filter never hides everything just for lack of a
    /// fix.
    /// </summary>
    private static bool IsPositionWithinGeoid(GeoidInfo geoid, GnssPosition? position)
    {
        if (position == null)
        {
            return true;
        }

        // Longitude bounds above 180 are moved into the signed range: bounds of 350 and 10 become
        // -10 and 10, and 190 becomes -170.
        var geoidLongitudeMin =
            geoid.LongitudeMin > 180 ? geoid.LongitudeMin - 360 : geoid.LongitudeMin;
        var geoidLongitudeMax =
            geoid.LongitudeMax > 180 ? geoid.LongitudeMax - 360 : geoid.LongitudeMax;
        var isInLongitude =
            PositionUtils.IsLongitudeWithinRange(position.Longitude,
                geoidLongitudeMin,
                geoidLongitudeMax);

        // Latitude bounds are inclusive at both ends, and the longitude result comes from
        // PositionUtils.
        return geoid.LatitudeMin <= position.Latitude &&
               position.Latitude <= geoid.LatitudeMax &&
               isInLongitude;
    }

    private async Task<List<GeoidInfo>> GetOnlineGeoidsAsync()
    {
        var onlineGeoids = await _geoidLibrary.GetOnlineGeoidsAsync();
        // Copies the library's result into a new list, which callers can count and filter.
        return new List<GeoidInfo>(onlineGeoids);
    }

    private bool IsInstalled(GeoidInfo geoid)
    {
        // A model counts as installed if it has a local path, or if a model with the same file
        // name without extension is in DownloadedGeoids; the refresh order in callers makes that
        // the unfiltered list at this point.
        return !string.IsNullOrEmpty(geoid.LocalFilePath) ||
               DownloadedGeoids.Any(downloadedGeoid =>
                   downloadedGeoid.FileNameWithoutExtension == geoid.FileNameWithoutExtension);
    }
}
