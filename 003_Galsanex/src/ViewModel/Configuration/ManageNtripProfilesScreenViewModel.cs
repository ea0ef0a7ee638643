/*
 * Loads the saved NTRIP profiles from app settings into a list of menu-item view models, sorted by
 * name, and marks each profile whose settings match the stream that the current GNSS receiver's
 * NTRIP controller is connected to. The current receiver comes from the geolocation manager's
 * current provider and is refreshed when the provider changes. Events from that receiver's
 * controller re-run the active-state check. Loading runs when the screen appears and whenever the
 * NtripProfiles setting changes, and a semaphore lets only one load run at a time. Import takes a
 * JSON file path from a handler of ImportFileRequested, checks the profile and saves it into the
 * settings.
 */
using System.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using GARRINIX.Devices;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using NtripProfile = Galsanex.ViewModel.Configuration.NtripProfile;
using Galsanex.Model;
using Galsanex.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Screen view models provide the data and logic for a Screen or Page. Each View Model has a corresponding
/// ScreenMessage (i.e. ManageNtripProfilesScreenMessage).
/// 
/// Since screens are generally not used in pop-ups, settings dialogs, etc.  they are allowed a direct reference
/// to the Application itself since operation is independent of context.
/// </summary>
public partial class ManageNtripProfilesScreenViewModel : ScreenViewModel<ManageNtripProfilesScreenMessage>
{
    private readonly IApplication _app;
    private readonly IGeolocationManager _locationManager;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly IAppSettings _settings;
    private IGnssReceiver? _currentReceiver;
    /// <summary>
    /// Count of one, so a load started by a setting change and one started by OnAppeared cannot
    /// rebuild NtripProfiles at the same time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1,1);

    [ObservableProperty]
    public partial IEnumerable<ManageNtripProfileMenuItemViewModel> NtripProfiles { get; private set; } = [];
    /// <summary>
    /// Computed value; OnPropertyChanged raises its notification each time NtripProfiles changes.
    /// </summary>
    public bool HasProfiles => NtripProfiles.Any();
    [ObservableProperty] public partial bool IsLoading { get; private set; }

    public ManageNtripProfilesScreenViewModel(IAppSettings settings, IApplication app, IGeolocationManager locationManager, Microsoft.Extensions.Logging.ILogger logger)
    {
        _settings = settings;
        _app = app;
        _locationManager = locationManager;
        _logger = logger;

        //monitor settings
        _settings.OnSettingChanged(s => s.NtripProfiles, OnNtripProfilesSettingChanged)
            .DisposeWith(this);
        _lock.DisposeWith(this);
        
        _locationManager.CurrentProviderChanged += OnGeoLocatorChanged;
        //initialize receiver
        InvalidateCurrentReceiver();
    }
    
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        
        _locationManager.CurrentProviderChanged -= OnGeoLocatorChanged;
        // Going through the property setter unhooks the three controller event handlers from the
        // old receiver.
        CurrentReceiver = null;
    }

    protected IGnssReceiver? CurrentReceiver
    {
        get => _currentReceiver;
        set
        {
            // Returning early on the same receiver stops the handlers from being subscribed twice.
            if (_currentReceiver == value)
                return;
            if (_currentReceiver?.NtripController is not null)
            {
                _currentReceiver.NtripController.ConnectionStateChanged -= OnNtripStateChanged;
                _currentReceiver.NtripController.StateChanged -= OnNtripStateChanged;
                _currentReceiver.NtripController.Disconnected -= OnNtripStateChanged;
            }
            _currentReceiver = value;
            
            // Runs after unhooking and before hooking, so the rows show the new receiver's stream,
            // or all rows inactive when the value is null.
            InvalidateNtripConnectionState();
            
            if (value?.NtripController is not null)
            {
                // All three controller events go to the same handler, which recomputes every row.
                value.NtripController.ConnectionStateChanged += OnNtripStateChanged;
                value.NtripController.StateChanged += OnNtripStateChanged;
                value.NtripController.Disconnected += OnNtripStateChanged;
            }
        }
    }
    
    public Task StopNtrip()
    {
        _logger.LogInformation("Stopping NTRIP via manage profiles screen");
        // Only asks for a disconnect; the rows change when the controller raises one of the
        // subscribed events.
        CurrentReceiver?.NtripController?.Disconnect();
        return Task.CompletedTask;
    }

    private void OnNtripStateChanged(object? sender, EventArgs e)
    {
        InvalidateNtripConnectionState();
    }
    
    private void InvalidateNtripConnectionState()
    {
        var ntrip =  CurrentReceiver?.NtripController;
        var stream = ntrip?.ConnectedStream;

        foreach (var profile in NtripProfiles)
        {
            // Every profile whose fields match the connected stream is marked active, so two
            // profiles with identical connection fields would both show as active.
            if (stream?.IsConnected == true && IsActive(profile.Profile, stream))
            {
                profile.IsActive = true;
                profile.Icon = AppIcon.JTmNtripCast;
                profile.Color = "#4CAF50";
                profile.TestItem.Icon = AppIcon.JTsCancel;
                profile.TestItem.Color = "#F44336";

                // Each refresh makes a new stop command for the active row.
                profile.TestItem.MoreOptionsCommand = new AsyncRelayCommand(StopNtrip);
                profile.TestItem.Text = StringResources.ManageNtrip_StopButton;
            }
            else
            {
                profile.IsActive = false;
                profile.Icon = AppIcon.JTmAddToQueue;
                profile.Color = "#5f5f5f";   
                profile.TestItem.Icon = AppIcon.JTsNtripCast;
                profile.TestItem.Color = "#5f5f5f";
                // Inactive rows lose the stop command and show the test label again.
                profile.TestItem.MoreOptionsCommand = null;

                profile.TestItem.Text = StringResources.ManageNtrip_TestButton;                
            }
        }
    }

    private static bool IsActive(NtripProfile profile, NtripStream connectedStream)
    {
        // Uses exact string comparison, so caster addresses that differ only by letter case do not
        // match.
        if (connectedStream.HostName != profile.CasterAddress)
            return false;
        if (connectedStream.Mountpoint != profile.MountPoint)
            return false;
        // The port is stored as text; "2101" parses to 2101 and can match a stream on port 2101,
        // while text that does not parse never matches.
        if (!int.TryParse(profile.Port, out var port) || connectedStream.Port != port)
            return false;
        if (connectedStream.SendGga != profile.SendGga)
            return false;
        if (connectedStream.UseTlsSsl != profile.UseTlsSsl)
            return false;
        // When the stream has no credentials, both sides of these checks are null only if the
        // profile's username and password are also null.
        if (connectedStream.Credentials?.UserName != profile.Username)
            return false;
        if (connectedStream.Credentials?.Password != profile.Password)
            return false;

        return true;
    }

    private void OnGeoLocatorChanged(object? sender, EventArgs e)
    {
        InvalidateCurrentReceiver();
    }
    
    private void InvalidateCurrentReceiver()
    {
        // A provider that is not an IGnssReceiverGeoLocator gives a null receiver, which leaves
        // every row inactive.
        CurrentReceiver = (_locationManager.CurrentProvider as IGnssReceiverGeoLocator)?.Receiver;
    }

    public event EventHandler<BrowseFileEventArgs>? ImportFileRequested;
    
    [RelayCommand]
    public async Task ImportNtripProfile()
    {
        var args = new BrowseFileEventArgs(new[] { FileFormats.Json })
        {
            Title = StringResources.ManageNtrip_ImportProfileTitle
        };
        // If nothing sets Filepath, it stays null and the import ends without a message.
        await ImportFileRequested.InvokeAsync(this, args);

        if (args.Filepath != null)
        {
            var fileContent = await File.ReadAllTextAsync(args.Filepath);

            var importedProfile = fileContent.DeserializeNtripProfile();
            // A profile counts as valid only when it has both a name and a caster address.
            if (importedProfile != null 
                && importedProfile.ProfileName != null
                && importedProfile.CasterAddress != null)
            {
                await AddAndSaveNtripProfile(importedProfile);
            }
            else
            {
                await ToastNotification.ShowError(StringResources.ManageNtrip_InvalidProfileFileError);
            }
        }   
    }

    private async Task AddAndSaveNtripProfile(NtripProfile profile)
    {
        var settings = _settings.DeserializeNtripSettings();
        // Record equality compares every member, including Id, so only an exact copy is rejected.
        if (settings.Profiles.Any(p => p == profile))
        {
            await ToastNotification.ShowError(string.Format(StringResources.ManageNtrip_ProfileAlreadyExistsError, profile.ProfileName));
            return;
        }

        if (settings.Profiles.Any(p => p.Id == profile.Id))
        {
            // A profile with a matching Id but different fields is kept under a fresh Id, so both
            // entries remain in the settings.
            profile = profile with { Id = Guid.NewGuid() };
        }
        
        settings.Profiles.Add(profile);
        await _settings.SaveNtripSettings(settings);        
    }

    /// <remarks>
    /// Immediately load and refresh profiles.
    ///
    /// We don't support profiles changing while profile management is
    /// open.  However, NTRIP connection status could have changed when
    /// we previously closed and we use the NTRIP controller to
    /// determine NTRIP connection status.
    /// </remarks>
    private async ValueTask OnNtripProfilesSettingChanged(string arg)
    {
        // Because of ConfigureAwait(false), the state refresh may run off the calling context.
        await LoadNtripProfiles().ConfigureAwait(false);
        InvalidateNtripConnectionState();
    }
    
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // HasProfiles depends on NtripProfiles, so it is announced each time the list is replaced.
        if (e.PropertyName == nameof(NtripProfiles))
            base.OnPropertyChanged(nameof(HasProfiles));
    }

    /// <inheritdoc/>
    public override async Task OnAppeared(ManageNtripProfilesScreenMessage message)
    {
        // Loading happens before the base call, and the connection state is set afterwards because
        // the newly built rows start without it.
        await LoadNtripProfiles();
        await base.OnAppeared(message);
        
        InvalidateNtripConnectionState();
    }

    private async Task LoadNtripProfiles()
    {
        await _lock.WaitAsync();
        try
        {
            IsLoading = true;
            var settings = _settings.DeserializeNtripSettings();

            // A null Profiles list produces an empty screen rather than an exception.
            List<ManageNtripProfileMenuItemViewModel> profiles = 
                settings.Profiles?.Select(p => new ManageNtripProfileMenuItemViewModel(p, _settings, _app, _logger)).ToList()
                ?? [];
            
            // Sorts using the current culture and ignores case, so "base" comes before "Rover".
            profiles.Sort((a,b) => string.Compare(a.ProfileName, b.ProfileName, StringComparison.CurrentCultureIgnoreCase));

            this.NtripProfiles = profiles;
        }
        finally
        {
            // The finally block clears the loading flag and releases the lock even when reading
            // the settings throws.
            IsLoading = false;
            _lock.Release();
        }
    }

    [RelayCommand]
    public async Task AddNtripProfile()
    {
        // Opens the edit screen with a new, empty profile.
        var message = new EditNtripProfileMessage(new NtripProfile());
        await message.Show();
    }
}
