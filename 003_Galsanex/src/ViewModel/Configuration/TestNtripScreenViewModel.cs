using System.Diagnostics; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO; using Galsanex.Services;
using GARRINIX; using GARRINIX.Devices;
using GARRINIX.Nmea; using GARRINIX.Devices.Hemisphere;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

using Microsoft.Extensions.Logging;

using Galsanex.Events;
using Galsanex.Model;
using Galsanex.Properties;
using LorroMex.IO;

namespace Galsanex.ViewModel.Configuration;

/// <summary>
/// Represents the view model for the NTRIP test screen in the application, providing functionality to execute and
/// monitor NTRIP connectivity tests
/// </summary>
/// <remarks>TestNtripScreenViewModel coordinates a sequence of tests to validate NTRIP (Networked Transport of RTCM
/// via Internet Protocol) connectivity, including internet access, GNSS connection, credential validation, and
/// correction data verification. Each test step is represented by a menu item with status updates and error handling.
/// This class is typically used in applications where users need to verify NTRIP configuration before relying on RTK
/// positioning. All test operations are asynchronous and can be cancelled by the user. Thread safety is
/// not guaranteed; tests should be started and cancelled from a single thread context, such as the UI thread.</remarks>
public partial class TestNtripScreenViewModel : ScreenViewModel<TestNtripMessage>, IGgaProvider
{
    private const AppIcon DefaultIcon = AppIcon.ChevronRight;

    private readonly IGeolocationManager _geolocationManager;
    private readonly ILoggerFactory _loggerFactory;
    private readonly MenuItem<NtripTestSteps> _rtcmDataItem;
    private readonly ISocketProvider _socketProvider;
    private readonly IAppSettings _settings;
    private readonly IViewModelLocator _viewModelLocator;
    private readonly IApplication _app;
    private NtripStream? _activeStream;
    private RtcmDataAvailableEventArgs? _lastRtcmData;
    private CancellationTokenSource? _tokenSource;
    private long _totalBytesReceived;

    public TestNtripScreenViewModel(IGeolocationManager geolocationManager,
                                    ISocketProvider socketProvider,
                                    IAppSettings settings,
                                    IViewModelLocator viewModelLocator,
                                    IApplication app,
                                    ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<TestNtripScreenViewModel>())
    {
        _loggerFactory = loggerFactory;
        _geolocationManager = geolocationManager;
        _socketProvider = socketProvider;
        _settings = settings;
        _viewModelLocator = viewModelLocator;
        _app = app;
        _rtcmDataItem = new(CheckRtcmData, NtripTestSteps.CheckRtcmData, StringResources.TestNtrip_ReceiveCorrectionsLabel, DefaultIcon, false, false);

        TestSteps =
        [
            new MenuItem<NtripTestSteps>(CheckInternetConnection, NtripTestSteps.CheckInternet, StringResources.TestNtrip_CheckInternetLabel, DefaultIcon, false, false),
            new MenuItem<NtripTestSteps>(CheckGNSSConnection, NtripTestSteps.CheckGnss, StringResources.TestNtrip_CheckGNSSLabel, DefaultIcon, false, false),
            new MenuItem<NtripTestSteps>(CheckCredentials, NtripTestSteps.CheckCredentials, StringResources.TestNtrip_ValidateCredentialsLabel, DefaultIcon, false, false),
            _rtcmDataItem,
            new MenuItem<NtripTestSteps>(CheckCorrectionsApplied, NtripTestSteps.CheckCorrectionsApplied, StringResources.TestNtrip_ConfirmCorrectionsLabel, DefaultIcon, false, false),
        ];

        foreach (var item in TestSteps)
        {
            item.Color = "#2F4F4F";
        }
    }

    public enum NtripTestSteps
    {
        CheckInternet,
        CheckGnss,
        CheckCredentials,
        CheckRtcmData,
        CheckCorrectionsApplied
    }

    /// <summary>
    /// Gets or sets the title displayed for the test NTRIP functionality.
    /// </summary>
    [ObservableProperty]
    public partial string Title { get; private set; } = StringResources.TestNtrip_DefaultTitle;

    /// <summary>
    /// Gets the sequence of NTRIP test menu items executed during the test process.
    /// </summary>
    [ObservableProperty]
    public partial IEnumerable<MenuItem<NtripTestSteps>> TestSteps { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether a test operation is currently running.
    /// </summary>
    /// <remarks>This property is automatically updated when the test state changes. Subscribers to property
    /// change notifications will be  informed of updates. The value is typically used to enable or disable user
    /// interface elements that should  not be interacted with while a test is in progress.</remarks>
    [ObservableProperty]
    public partial bool IsTestRunning { get; private set; }

    /// <summary>
    /// Gets the NTRIP profile associated with the current configuration, if any.
    /// </summary>
    /// <remarks>Use this property to access connection details and credentials for the active NTRIP stream. The
    /// value is set when a profile is available; otherwise, it remains null. This property is useful for applications
    /// that need to display or validate the current profile settings.</remarks>
    public NtripProfile? NtripProfile { get; private set; }

    /// <summary>
    /// Occurs when a new GGA (Global Positioning System Fix Data) message is received from the navigation system.
    /// </summary>
    public event EventHandler<NmeaGgaStringEventArgs>? GgaReceived;

    /// <summary>
    /// Releases the unmanaged and optionally the managed resources used by the object.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        Logger.LogDebug("Disposing NTRIP Test");

        base.Dispose(disposing);

        _activeStream?.TryDispose();

        _tokenSource?.Dispose();
    }

    /// <summary>
    /// Asynchronously closes the current view and performs any necessary cleanup, including reconfiguring GNSS
    /// settings if corrections are applied and prompting the user to continue applying settings if required.
    /// </summary>
    /// <remarks>If corrections have been successfully applied and automatic start is not enabled, the method
    /// prompts the user to continue applying settings and reconfigures the GNSS device accordingly. This method should
    /// be called when the associated view is no longer needed to ensure proper resource management and user
    /// experience.</remarks>
    /// <returns>A task that represents the asynchronous close operation.</returns>
    [RelayCommand]
    public async Task Close()
    {
        // The apply prompt appears only for manually started tests. An auto-started test closes
        // without asking.
        if (Message.TestSuccessful && !Message.AutoStartTest)
        {
            await PromptUserToContinueApplyingCorrections();
        }

        await CancelTest();

        await Message.TryHide();
    }

    /// <summary>
    /// Prompts the user to confirm and apply GNSS corrections based on the last successful NTRIP profile and updates
    /// relevant settings and configuration view model accordingly.
    /// </summary>
    /// <remarks>If the user chooses not to apply the corrections, no changes are made. If the NTRIP profile is
    /// unavailable or corrections are not applied, the method exits without performing any updates. This method may interact
    /// with user settings and update the GNSS configuration view model if it is available.</remarks>
    /// <returns>A task that represents the asynchronous operation to prompt the user and apply corrections if confirmed.</returns>
    private async Task PromptUserToContinueApplyingCorrections()
    {
        bool apply = false;
        var prompt = await BlockingUserNotification.ShowSuccess(StringResources.TestNtrip_ApplyCorrectionsPrompt,
            caption: StringResources.TestNtrip_ApplyCorrectionsTitle,
            NotificationAction.ForAction(() => apply = true, StringResources.TestNtrip_ApplyButton, true),
            NotificationAction.NoOp(StringResources.TestNtrip_DontApplyButton));

        await prompt;

        // Dismissing the prompt leaves apply false. A null profile also exits before any setting
        // is saved.
        if (!apply || NtripProfile is null)
        {
            return;
        }

        var cfg = _settings.DeserializeNtripSettings();
        cfg.LastSelectedProfileId = NtripProfile.Id;
        cfg.NtripSuccessfullyConnectedWithLastSelectedProfile = true;
        await cfg.Save(_settings);

        var configVm = _viewModelLocator.GetViewModel<GnssConfigurationViewModel>();
        if (configVm is not null)
        {
            // Reuse an existing option with the same profile where there is one, so the provider
            // list does not gain a duplicate. A new option is built only when none matches.
            if (configVm.SelectedRtkProvider is not NtripProviderOption ntripProvider ||
                ntripProvider.Profile.Id != NtripProfile.Id)
            {
                ntripProvider = configVm.AvailableRtkProviders.OfType<NtripProviderOption>().FirstOrDefault(i => i.Profile == NtripProfile) ?? new(NtripProfile);
            }

            configVm.SelectedRtkProvider = ntripProvider;

            if (configVm.NtripProfile is not null)
            {
                if (configVm.NtripProfile.Profile != NtripProfile)
                {
                    configVm.NtripProfile.Profile = NtripProfile;
                }

                // ToggleCommand is executed so that the tested profile is activated on the
                // configuration screen as well as being selected.
                await configVm.NtripProfile.ToggleCommand.ExecuteAsync();
            }
        }
        else
        {
            await ToastNotification.ShowWarning(StringResources.TestNtrip_FailedToActivateWarning);
        }
    }

    public override async Task OnAppearing(TestNtripMessage message)
    {
        await base.OnAppearing(message);

        Title = string.Format(StringResources.Common_TestFormat, message.NtripProfile.ProfileName);

        NtripProfile = message.NtripProfile;

        if (Message.AutoStartTest)
        {
            StartTest().SafeFireAndForget(Logger);
        }
    }

    /// <summary>
    /// Initiates a test of the NTRIP connection and its associated components.
    /// </summary>
    /// <remarks>If a test is currently in progress, the method aborts it instead. Otherwise the test steps are
    /// reset and the test is started in the background.</remarks>
    /// <returns>A task that represents the asynchronous operation of starting the NTRIP test.</returns>
    [RelayCommand]
    public async Task StartTest()
    {
        // The same command toggles the test: pressing it while a test is running cancels instead
        // of restarting.
        if (IsTestRunning)
        {
            Logger.LogWarning("Aborting NTRIP test");

            await CancelTest();
        }
        else
        {
            foreach (var item in TestSteps)
            {
                item.Description = null;
                item.Color = "#2F4F4F";
                item.Icon = AppIcon.ChevronRight;
            }

            Message.TestSuccessful = false;

            // The test runs on a thread-pool thread, so step updates to bound properties come from
            // off the UI thread.
            Task.Run(RunTest).SafeFireAndForget(Logger);
        }
    }

    /// <summary>
    /// Asynchronously cancels the current NTRIP test and releases the active NTRIP stream.
    /// </summary>
    /// <remarks>This method cancels any running test and disposes of the active NTRIP stream. It is safe to call
    /// this method multiple times or when no test is running.</remarks>
    /// <returns>A task that represents the asynchronous cancellation and cleanup operation.</returns>
    private async Task CancelTest()
    {
        // The source can be disposed by RunTest's finally between the null check and the cancel,
        // and that race is absorbed here.
        try
        {
            if (_tokenSource is not null)
            {
                await _tokenSource.CancelAsync();
            }
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            _activeStream?.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Executes the sequence of NTRIP test steps and updates the test state accordingly.
    /// </summary>
    /// <remarks>This method should be called to perform all NTRIP test steps in order. It must be run on a
    /// thread with UI access if test steps update UI-bound properties. The method sets IsTestRunning to true while the
    /// test is in progress and to false when the test is complete or if an error occurs. Cancellation of the test is
    /// supported via an internal timeout or external cancellation.</remarks>
    private async Task RunTest()
    {
        // The local copy pins this run's source, so the finally block disposes the right one even
        // if StartTest starts another run and overwrites the field. The two-minute timeout cancels
        // every step that reads _tokenSource, including the correction loops.
        var tokenSource = _tokenSource = new(TimeSpan.FromMinutes(2)); // the test has to complete in less than 2 minutes

        IsTestRunning = true;

        try
        {
            _totalBytesReceived = 0;

            // Steps run strictly in list order and a failing step does not stop the rest. Later
            // steps depend on state left by earlier ones: CheckRtcmData and
            // CheckCorrectionsApplied both need the _activeStream that CheckCredentials sets.
            foreach (var arg in TestSteps)
            {
                try
                {
                    await arg.SelectCommand.ExecuteAsync();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Test step {0} failed", arg.Key);

                    arg.Icon = AppIcon.CloseCircle;
                    arg.Color = "#F44336";
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            Logger.LogWarning(ex, "NTRIP Test Cancelled");
        }
        finally
        {
            // _activeStream is only assigned after a successful credentials step, so it is null
            // when that step failed; TryDispose is applied to it as a nullable. The field is then
            // cleared, so a later run does not see the disposed instance.
            _activeStream.TryDispose();
            _activeStream = null;

            IsTestRunning = false;

            tokenSource.Cancel();
            tokenSource.Dispose();

            // A newer run may already have replaced _tokenSource with its own source; only clear
            // the field when it still points at the source this run created, so the other run
            // keeps its token.
            if (ReferenceEquals(tokenSource, _tokenSource))
            {
                _tokenSource = null;
            }

            _lastRtcmData = null;
        }
    }

    /// <summary>
    /// Checks whether corrections have been successfully applied to the GNSS position data within a specified time
    /// frame.
    /// </summary>
    /// <remarks>This method updates the UI and test state based on the fix quality and correction age of the
    /// latest GNSS position. If corrections are not applied or GNSS is unavailable, errors or warnings are reported via
    /// the provided callback. The method is typically used as part of a sequence of steps in a test harness for
    /// GNSS/NTRIP configuration.</remarks>
    /// <param name="arg">The test step context used to report status and errors related to the GNSS correction check process.</param>
    /// <returns>A task that represents the asynchronous operation of checking if corrections are applied.</returns>
    private async Task CheckCorrectionsApplied(MenuItem<NtripTestSteps> arg)
    {
        var provider = _geolocationManager.CurrentProvider;

        // GNSS cannot be nothing and must be connected
        if (provider is not IGnssReceiverGeoLocator device || !device.IsListening)
        {
            CompleteStepWithError(arg, StringResources.TestNtrip_NoGNSSDeviceError);
            return;
        }

        // Make sure corrections stream is connected first
        var stream = _activeStream;
        if (stream is null || !stream.IsConnected)
        {
            CompleteStepWithError(arg, StringResources.TestNtrip_NoCorrectionDataError);
            return;
        }

        arg.Description = StringResources.TestNtrip_ConfirmingCorrectionsProgress;

        // start the timer
        var timer = Stopwatch.StartNew();

        while (device.IsListening && _tokenSource?.IsCancellationRequested != true)
        {
            var position = device.LastReceivedPosition;

            if (position is not null)
            {
                // A fix seen within the first second is ignored as a leftover from before this
                // test. Success needs RTK Fixed after 1 s together with a correction age under 6
                // s. For example, a fixed position with CorrectionAge 7.2 keeps the loop waiting.
                if (position.FixQuality == FixQuality.RTK && timer.ElapsedMilliseconds > 1000)
                {
                    // we are RTK fixed, not a fluke since it wasn't an immediate event
                    if (position.CorrectionAge is < 6)
                    {
                        CompleteStepSuccessfully(arg);

                        arg.Description = string.Format(StringResources.TestNtrip_CorrectionsAppliedStatus, $"{timer.Elapsed.TotalSeconds:0.#}");

                        Message.TestSuccessful = true;

                        return;
                    }
                }

                // Loading waiting indicator
                var ellipsis = timer.Elapsed.Milliseconds switch
                {
                    > 666 => "...",
                    > 333 => "..",
                    _ => ".",
                };

                // Determine status and indicator
                if (position.FixQuality == FixQuality.RTKFloat && position.CorrectionAge is < 6)
                {
                    arg.Description = StringResources.TestNtrip_CorrectionsApplyingStatus + ellipsis;
                    arg.Color = "#FFC107"; // Amber for caution
                    arg.Icon = AppIcon.HourglassStart;
                    // A float solution with fresh corrections already marks the whole test
                    // successful. Close therefore offers to apply the profile even when no fix is
                    // reached before the timeout.
                    Message.TestSuccessful = true; // We are indeed applying rtcm data
                }
                else
                {
                    arg.Description = string.Format(StringResources.TestNtrip_AwaitingCorrectionsStatus, $"{position.CorrectionAge:0.#}") + ellipsis;
                    arg.Color = "#FFC107"; // Amber for caution
                    arg.Icon = AppIcon.HourglassStart;
                }
            }

            await Task.Delay(100, _tokenSource?.Token ?? CancellationToken.None);
        }

        // After cancellation or timeout, a float or fixed last position leaves the step in its
        // amber waiting state rather than red.
        if (device.LastReceivedPosition?.FixQuality is not (FixQuality.RTK or FixQuality.RTKFloat))
        {
            CompleteStepWithError(arg, StringResources.TestNtrip_FailedConfirmCorrectionsError);
        }
    }

    /// <summary>
    /// Updates the test step to indicate whether RTCM data was received, providing status feedback to the user.
    /// </summary>
    /// <remarks>This method waits until the test step is cancelled or until RTCM data is received and
    /// updates the step's status accordingly. The UI is updated to reflect success or failure as appropriate.</remarks>
    /// <param name="arg">The test step context in which RTCM data reception status is updated.</param>
    /// <returns>A task that represents the asynchronous operation of checking RTCM data.</returns>
    private async Task CheckRtcmData(MenuItem<NtripTestSteps> arg)
    {
        arg.Description = StringResources.TestNtrip_WaitingForDataProgress;
        arg.Color = "#FFC107"; // Amber for caution
        arg.Icon = AppIcon.Communication;

        long startingBytes = _totalBytesReceived;

        // Waiting stops on the first non-empty payload, a byte count change, cancellation or the
        // stream going away. When the stream is null from the start, the step fails immediately.
        while (_lastRtcmData is null && _tokenSource?.IsCancellationRequested == false && _activeStream is not null && startingBytes == _totalBytesReceived)
        {
            await Task.Delay(20, _tokenSource.Token).ConfigureAwait(false);
        }

        if (_lastRtcmData is null)
        {
            CompleteStepWithError(arg, StringResources.TestNtrip_FailedReceiveDataError);
            return;
        }

        arg.Icon = AppIcon.CheckOk;
        arg.Color = "#4CAF50"; // Green for success
    }

    /// <summary>
    /// Attempts to verify NTRIP credentials and establish a connection to the configured NTRIP caster asynchronously.
    /// </summary>
    /// <param name="arg">The test step context containing the NTRIP profile and UI state for this test step.</param>
    private async Task CheckCredentials(MenuItem<NtripTestSteps> arg)
    {
        var ntripProfile = NtripProfile;
        if (ntripProfile is null || string.IsNullOrWhiteSpace(ntripProfile.CasterAddress) || !int.TryParse(ntripProfile.Port, out int port))
        {
            CompleteStepWithError(arg, StringResources.TestNtrip_InvalidCasterAddressError);
            return;
        }

        // use the mountpoints lookup as a way to validate the profile
        // connection details
        try
        {
            // A profile with no mount point skips the caster lookup entirely. If fetching the list
            // throws, only a warning is shown and the connection attempt still goes ahead.
            if (ntripProfile.MountPoint is not null)
            {
                arg.Description = StringResources.TestNtrip_ValidatingMountPointProgress;

                var mountPoints = await EditNtripProfileScreenViewModel.FetchMountPoints(ntripProfile.CasterAddress, port, _socketProvider, ntripProfile.UseTlsSsl ?? false, _loggerFactory, _tokenSource?.Token ?? CancellationToken.None);

                // Mount point names are compared without regard to case.
                if (ntripProfile.MountPoint is not null && !mountPoints.Contains(ntripProfile.MountPoint, StringComparer.OrdinalIgnoreCase))
                {
                    CompleteStepWithError(arg, StringResources.TestNtrip_MountPointNotFoundError);
                    return;
                }
            }
        }
        catch
        {
            CompleteWithWarning(arg, StringResources.TestNtrip_FetchMountPointsWarning);
        }

        IGnssReceiver? gga = null;

        try
        {
            // if connected, the GNSS by design cannot listen on its own NTRIP service.
            // Therefore we have to simulate a GGA for the stream
            if (_geolocationManager.CurrentProvider is IGnssReceiverGeoLocator device && device.IsListening)
            {
                device.Receiver.GgaReceived += OnGgaStringReceived;

                gga = device.Receiver;
            }

            NtripStream stream = new(_socketProvider.GetHostAddress(ntripProfile.CasterAddress),
                                     port,
                                     ntripProfile.MountPoint,
                                     _socketProvider,
                                     authenticationType: NTripAuthenticationType.Basic,
                                     credentials: new NetworkCredential(ntripProfile.Username, ntripProfile.Password),
                                     sendGga: ntripProfile.SendGga ?? false,
                                     ggaProvider: gga, // the stream takes its GGA from the listening receiver
                                     sslTls: ntripProfile.UseTlsSsl ?? false,
                                     // no proxy support for now
                                     logger: new Galsanex.Data.MicrosoftLoggerAdapter(_loggerFactory.CreateLogger<NtripStream>()))
            {
                HostName = ntripProfile.CasterAddress
            };

            try
            {
                arg.Description = StringResources.TestNtrip_ConnectingProgress;
                var connectionTask = stream.ConnectAsync();

                // if we don't have a connected device, force the stream to not wait on GPS position
                int delay = 200;

                while (gga is null && !connectionTask.IsCompleted)
                {
                    arg.Description = StringResources.TestNtrip_NoGNSSSimulatingProgress;

                    await Task.Delay(delay, _tokenSource?.Token ?? CancellationToken.None);

                    Logger.LogWarning("Faking a GGA string because no GNSS is connected");

                    // With no GNSS listening, the stream is fed a fixed GGA sentence, because some
                    // casters hold the connection until they receive a position. The first fake is
                    // sent after 200 ms, and later ones after 1200 ms, 2200 ms and so on while the
                    // connection is pending.
                    NmeaString.TryParseString(new RawNmeaString("$GPGGA,001038.00,3334.2313457,N,11211.0576940,W,2,04,5.4,354.682,M,-26.574,M,7.0,0138*79"), out var ggaString);

                    GgaReceived?.Invoke(this, new NmeaGgaStringEventArgs((NmeaStringGga)ggaString, DateTime.UtcNow));

                    // Only from the second pass onward, once delay exceeds 200, is the fake GGA
                    // also pushed over the socket, giving the stream time to start its own
                    // handshake first.
                    if (delay > 200 && ntripProfile.SendGga == true)
                    {
                        await stream.SendGgaData();
                    }

                    delay += 1000; // ramp up delays
                }

                await connectionTask;
            }
            catch (TimeoutException ex)
            {
                stream.Dispose();

                CompleteStepWithError(arg, StringResources.TestNtrip_TimeoutError);

                Logger.LogWarning(ex, "Failed to receive data from NTRIP stream");

                return;
            }
            catch (Exception ex)
            {
                stream.Dispose();

                CompleteStepWithError(arg, StringResources.TestNtrip_FailedConnectError);

                Logger.LogWarning(ex, "Failed to connect to NTRIP stream");

                return;
            }

            // If the receiver already holds its own live NTRIP connection, this test stream is
            // discarded and a warning is shown instead of success. That leaves _activeStream
            // unset, so the data and fix steps then fail.
            if (gga?.NtripController?.Connected is true)
            {
                CompleteWithWarning(arg, StringResources.TestNtrip_ActiveConnectionWarning);

                stream.Dispose();

                return;
            }

            _activeStream = stream;
            stream.RtcmDataAvailable += OnRtcmDataAvailable;

            CompleteStepSuccessfully(arg);
        }
        finally
        {
            // Always detach the forwarder, even on an early return or an exception, so the
            // receiver's GGA events are not relayed to a later stream or run.
            if (gga is not null)
            {
                gga.GgaReceived -= OnGgaStringReceived;
            }
        }
    }

    /// <summary>
    /// This handler is async void, so exceptions other than the caught send failure are unobserved.
    /// It runs on the stream's thread, not the UI thread, so the byte counter and _lastRtcmData are
    /// written without locking while CheckRtcmData polls them.
    /// </summary>
    private async void OnRtcmDataAvailable(object? sender, RtcmDataAvailableEventArgs e)
    {
        // A null or empty payload adds zero bytes but still refreshes the status text. Only a
        // non-empty payload counts as received data for CheckRtcmData.
        _totalBytesReceived += e.Data?.Length ?? 0;

        if (e.Data?.Length > 0)
        {
            _lastRtcmData = e;
        }

        _rtcmDataItem.Description = string.Format(StringResources.TestNtrip_DataReceivedStatus, FormatBytes(_totalBytesReceived));

        // send the test RTCM data to our own geolocator and device
        if (_geolocationManager.CurrentProvider is IGnssReceiverGeoLocator device && device.IsListening)
        {
            var dataProvider = device.Receiver.DataProvider;

            try
            {
                await dataProvider.SendCommand(e.Data).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to send RTCM data to receiver");
            }
        }
        else
        {
            Logger.LogTrace("No GNSS device to send RTCM data to");
        }
    }

    /// <summary>
    /// Converts a byte count to a human-readable string representation using appropriate binary units.
    /// </summary>
    /// <remarks>The returned string uses 1024 as the base for unit calculations (binary prefixes). For example,
    /// 1024 bytes are formatted as "1 KB".</remarks>
    /// <param name="bytes">The number of bytes to format. Must be non-negative.</param>
    /// <returns>A string that represents the specified number of bytes in a formatted, unit-based format, such as "2.5 MB" or "
    /// 1 GB". Returns "0 Bytes" if <paramref name="bytes"/> is negative.</returns>
    public static string FormatBytes(long bytes)
    {
        // Negative counts are shown as zero rather than as a negative size.
        if (bytes < 0)
        {
            return StringResources.TestNtrip_ZeroBytesLabel;
        }

        string[] suffix = [StringResources.TestNtrip_BytesLabel, StringResources.TestNtrip_KBLabel, StringResources.TestNtrip_MBLabel, StringResources.TestNtrip_GBLabel];

        int i = 0;
        double dblBytes = bytes;

        // The suffix index stops at the last unit, so values of 1024 GB and above stay in GB. For
        // example, 1536 gives "1.5 KB", and 3221225472 gives "3 GB".
        while (dblBytes >= 1024 && i < suffix.Length - 1)
        {
            dblBytes /= 1024.0;
            i++;
        }

        return $"{dblBytes:0.#} {suffix[i]}";
    }

    /// <summary>
    /// Checks that a GNSS receiver with NTRIP support is connected and delivers a valid GGA position.
    /// </summary>
    /// <param name="arg">The test step context used to report the status of the GNSS check.</param>
    private async Task CheckGNSSConnection(MenuItem<NtripTestSteps> arg)
    {
        arg.Description = StringResources.TestNtrip_CheckingGNSSProgress;

        if (!_geolocationManager.IsListening)
        {
            CompleteWithWarning(arg, StringResources.TestNtrip_GNSSNotConnectedWarning);
            return;
        }

        arg.Color = "#FFC107"; // amber

        if (_geolocationManager.CurrentProvider is IGnssReceiverGeoLocator provider && provider.Receiver.SupportsNtrip)
        {
            bool receivedGga = false;

            void OnGgaStringReceived(object? sender, NmeaGgaStringEventArgs e)
            {
                // A latitude that is blank, unparsable or exactly zero, or an invalid fix, is not
                // counted as a position; the step keeps waiting.
                if (string.IsNullOrWhiteSpace(e.GgaString.Latitude) || !double.TryParse(e.GgaString.Latitude, out double lat) || lat == 0 || e.GgaString.FixQuality == FixQuality.Invalid)
                {
                    Logger.LogTrace("GGA not yet valid");

                    arg.Description = StringResources.TestNtrip_GNSSFixNotValidProgress;
                    return;
                }

                receivedGga = true;
            }

            provider.Receiver.GgaReceived += OnGgaStringReceived;

            var timer = Stopwatch.StartNew();

            try
            {
                while (_tokenSource?.IsCancellationRequested == false && !receivedGga)
                {
                    // provide some asynch activity while waiting
                    await Task.Delay(100, _tokenSource.Token);

                    arg.Description = StringResources.TestNtrip_WaitingGPSPositionProgress;

                    // The step allows about five seconds for a valid GGA, measured in 100 ms polls.
                    if (timer.ElapsedMilliseconds > 5000)
                    {
                        break;
                    }
                }
            }
            finally
            {
                provider.Receiver.GgaReceived -= OnGgaStringReceived;
            }

            if (receivedGga)
            {
                CompleteStepSuccessfully(arg);
            }
            else
            {
                CompleteStepWithError(arg, StringResources.TestNtrip_GGATimeoutError);
            }
        }
        else
        {
            CompleteStepWithError(arg, StringResources.TestNtrip_NoRTKSupportError);
        }
    }

    /// <summary>
    /// Checks for internet connectivity asynchronously using a series of checks and fallbacks.
    /// </summary>
    /// <remarks>This method first attempts an HTTP connectivity check. If that fails, it falls back to a
    /// ping test. The provided callback method is invoked to report the status at each step. This method should be used
    /// when internet access verification is required before proceeding with operations that depend on network
    /// availability.</remarks>
    /// <param name="arg">The test step context used to report status and errors related to the internet connectivity check process.</param>
    /// <returns>A task that represents the asynchronous operation of checking internet connectivity.</returns>
    private async Task CheckInternetConnection(MenuItem<NtripTestSteps> arg)
    {
        arg.Description = StringResources.TestNtrip_CheckingInternetProgress;

        // first do a quick HTTP check on quick response sites
        // Windows, Android, iOS, etc all have these sites to test connectivity
        bool hasInternet;
        if (_app.Platform == ApplicationPlatform.Windows)
        {
            hasInternet = await HasInternetAccessAsync("http://www.msftconnecttest.com/connecttest.txt", Logger);
        }
        else
        {
            // Non-Windows platforms probe an endpoint that answers 204; any 2xx status counts as
            // online.
            hasInternet = await HasInternetAccessAsync("https://www.google.com/generate_204", Logger);
        }

        // fallback check is more error prone, but can reveal connectivity
        // in some scenarios (Google Cloud VM?)
        if (!hasInternet)
        {
            Logger.LogWarning("Falling back to ping check to determine internet status");

            // Ping is synchronous and can block for up to one second on this thread.
            hasInternet = HasPingAccess();
        }

        if (hasInternet)
        {
            CompleteStepSuccessfully(arg);
        }
        else
        {
            CompleteStepWithError(arg, StringResources.TestNtrip_NoInternetError);
        }
    }

    /// <summary>
    /// Determines whether the current environment has internet access by attempting to connect to a well-known,
    /// access-revealing URL.
    /// </summary>
    /// <param name="url">The address to connect to for verifying internet access. Defaults to
    /// http://www.msftconnecttest.com/connecttest.txt.</param>
    /// <param name="logger">An optional logger for recording warnings if the connection fails.</param>
    /// <returns>True if the host is successfully contacted and the connection is verified as internet-connected; otherwise,
    /// false.</returns>
    public static async Task<bool> HasInternetAccessAsync(string url = "http://www.msftconnecttest.com/connecttest.txt", ILogger? logger = null)
    {
        try
        {
            using HttpClient http = new();

            // With a 3 s HTTP timeout plus the 1 s ping, the internet step takes at most about 4 s
            // before failing.
            http.Timeout = TimeSpan.FromSeconds(3);

            using HttpResponseMessage response = await http.SendAsync(new(HttpMethod.Head, url), HttpCompletionOption.ResponseHeadersRead);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Internet connection not available");
        }

        return false;
    }

    /// <summary>
    /// Determines whether the host has internet connectivity by sending a ping to a well-known external address.
    /// </summary>
    /// <remarks>This method may return false even if internet connectivity exists, as the ping target is a
    /// specific external IP address (8.8.8.8). Use this method for quick network connectivity checks in environments
    /// where ICMP is permitted.</remarks>
    /// <returns>true if a ping to 8.8.8.8 succeeds within 1000 milliseconds; otherwise, false.</returns>
    public static bool HasPingAccess()
    {
        try
        {
            using Ping ping = new();

            PingReply reply = ping.Send("8.8.8.8", 1000);

            return reply.Status == IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Completes the specified test step with a warning message, updating its status and appearance accordingly.
    /// </summary>
    /// <param name="arg">The test step context that will be marked as complete with a warning.</param>
    /// <param name="warnMsg">The warning message to associate with the test step.</param>
    private void CompleteWithWarning(MenuItem<NtripTestSteps> arg, string warnMsg)
    {
        arg.Description = warnMsg;
        arg.Icon = AppIcon.AlertOutline;
        arg.Color = "#FFC107"; // Amber for caution
        Logger.LogWarning("NTRIP TEST WARN: {0}", warnMsg);
    }

    /// <summary>
    /// Marks a test step as failed with an error message and updates its visual status indicators.
    /// </summary>
    /// <param name="arg">The test step context representing the current NTRIP test step to update.</param>
    /// <param name="errorMsg">The error message describing the cause of the test step failure.</param>
    private void CompleteStepWithError(MenuItem<NtripTestSteps> arg, string errorMsg)
    {
        arg.Description = errorMsg;
        arg.Icon = AppIcon.CloseCircle;
        arg.Color = "#F44336"; // Red for error
        Logger.LogWarning("NTRIP TEST FAIL: {0}", errorMsg);
    }

    /// <summary>
    /// Marks the specified test step as successfully completed and updates its visual indicators to reflect the success
    /// state.
    /// </summary>
    /// <param name="arg">The test step context that will be marked as successfully completed. This object must not be null.</param>
    private static void CompleteStepSuccessfully(MenuItem<NtripTestSteps> arg)
    {
        arg.Description = null;
        arg.Icon = AppIcon.CheckOk;
        arg.Color = "#4CAF50"; // Green for success
    }

    private void OnGgaStringReceived(object? sender, NmeaGgaStringEventArgs e)
    {
        GgaReceived?.Invoke(sender, e);
    }
}
