/*
 * Shows and toggles one NTRIP profile's connection on a GNSS receiver. Toggling copies the
 * profile's connection settings into the receiver's configuration objects. It then subscribes to
 * the receiver's state and fix-quality events and has the start configuration switch NTRIP.
 * Construction and every event route to UpdateStatus, which derives Status, StatusText and
 * IsConnected from the controller state, the connected stream's host and the fix quality. Dispose
 * removes both handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using GARRINIX.Positioning;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class NtripProfileConnectionViewModel : ViewModelBase
{
    public NtripProfileConnectionViewModel(NtripProfile profile, NtripStartConfig startConfig, IGnssReceiver receiver, IAnalytics analytics, ILogger logger)
        : base(logger)
    {
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        StartConfig = startConfig ?? throw new ArgumentNullException(nameof(startConfig));
        Receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        _analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));

        // Status is computed once here; live updates arrive only after ToggleProfile has
        // subscribed to the receiver events.
        UpdateStatus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Logger.LogDebug("Unsubscribing from receiver");
            // Removes the handlers ToggleProfile attached, so the receiver stops calling into a
            // disposed view model.
            Receiver.NtripController.StateChanged -= NtripControllerOnStateChanged;
            Receiver.GnssFixQualityChanged -= OnFixQualityChanged;
        }

        base.Dispose(disposing);
    }

    private void OnFixQualityChanged(object? sender, GnssFixQualityChangedEventArgs e)
    {
        UpdateStatus();
    }

    readonly IAnalytics _analytics;
    AsyncRelayCommand _ntripStartCommand;
    bool _isConnected;
    NtripState _ntripState;
    string _statusString;

    /// <summary>
    ///     Is this the active profile?
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }

    /// <summary>
    ///     The profile connection data
    /// </summary>
    public NtripProfile Profile { get; internal set; }

    /// <summary>
    ///     Ntrip configurations that can be set on the receiver prior to connecting
    /// </summary>
    public NtripStartConfig StartConfig { get; }

    /// <summary>
    ///     The GPS receiver
    /// </summary>
    public IGnssReceiver Receiver { get; }

    /// <summary>
    ///     Current NTRIP state
    /// </summary>
    public NtripState Status
    {
        get => _ntripState;
        private set => SetProperty(ref _ntripState, value);
    }

    /// <summary>
    ///     Text to display
    /// </summary>
    public string StatusText
    {
        get => _statusString;
        private set => SetProperty(ref _statusString, value);
    }

    /// <summary>
    /// Created on first access and reused afterwards, so bindings always see the same command
    /// instance.
    /// </summary>
    public AsyncRelayCommand ToggleCommand => _ntripStartCommand ??= new AsyncRelayCommand(ToggleProfile);

    private void NtripControllerOnStateChanged(object sender, EventArgs e)
    {
        UpdateStatus();
    }

    private async Task ToggleProfile()
    {
        // A missing text value becomes an empty string and a missing SendGga defaults to true,
        // while TLS is turned on only when UseTlsSsl is explicitly true.
        if (Receiver.GetConfiguration(ConfigurationType.Ntrip) is NtripConfiguration ntripConf)
        {
            ntripConf.CasterParameter.Value = Profile.CasterAddress ?? string.Empty;
            ntripConf.PortParameter.Value = Profile.Port ?? string.Empty;
            ntripConf.UsernameParameter.Value = Profile.Username ?? string.Empty;
            ntripConf.PasswordParameter.Value = Profile.Password ?? string.Empty;
            ntripConf.SendGgaParameter.IsChecked = Profile.SendGga ?? true;
            ntripConf.MountPointParameter.Value = Profile.MountPoint ?? string.Empty;
        }

        if (Receiver.GetConfiguration(NtripUseTlsConfiguration.NtripUseTlsConfigurationKey) is NtripUseTlsConfiguration tlsConf)
        {
            tlsConf.UseTlsSslParameter.IsChecked = Profile.UseTlsSsl == true;
        }

        // Detaching before attaching keeps a single handler per event even when the command runs
        // several times.
        try
        {
            // Unsubscribe and re-subscribe to events
            Receiver.GnssFixQualityChanged -= OnFixQualityChanged;
            Receiver.GnssFixQualityChanged += OnFixQualityChanged;
            Receiver.NtripController.StateChanged -= NtripControllerOnStateChanged;
            Receiver.NtripController.StateChanged += NtripControllerOnStateChanged;

            // The "NTRIP Start" event below is tracked whenever this call returns without
            // throwing.
            await StartConfig.ToggleNtrip(Receiver);

            _analytics.TrackEvent("NTRIP Start", new Dictionary<string, string>
            {
                { "Caster Address", Profile.CasterAddress },
                { "Spatial Reference ID", Profile.Srid?.ToString() },
                { "Spatial Reference Name", Profile.SridName }
            });
        }
        catch (Exception caught)
        {
            Logger.LogError(caught, "Failed to start NTRIP");
            // Any failure in subscribing, toggling or tracking is logged and shown with the
            // exception message instead of escaping the command.
            await ToastNotification.ShowError(string.Format(StringResources.NtripProfile_ErrorStartingNtrip, caught.Message));
        }
    }

    void UpdateStatus()
    {
        // With no controller the profile shows as disconnected with empty text, and Status keeps
        // its previous value.
        if (Receiver.NtripController == null)
        {
            StatusText = string.Empty;
            IsConnected = false;
            return;
        }

        var connectedStream = Receiver.NtripController.ConnectedStream;
        // A stream to another host means another profile is active. For example, streaming from
        // caster A while this profile names caster B shows the inactive text. With no stream, or a
        // matching host, the controller state applies.
        if (connectedStream != null && connectedStream.HostName != Profile.CasterAddress)
        {
            Logger.LogTrace("NTRIP is active using a different profile");

            StatusText = StringResources.NtripProfile_Inactive;
            IsConnected = false;
            return;
        }

        Status = Receiver.NtripController.State;

        // RTK and RTK float each have their own text; any other fix quality shows the generic
        // corrections-applied text.
        if (Receiver.NtripController.State == NtripState.CorrectionsApplied)
        {
            // Check if RTK is being used
            var fixQuality = Receiver.FixQuality;
            StatusText = fixQuality switch
            {
                FixQuality.RTK => StringResources.Map_AccuracyRtk,
                FixQuality.RTKFloat => StringResources.Map_AccuracyRtkFloat,
                _ => StringResources.NtripProfile_CorrectionsApplied
            };
        }
        else
        {
            StatusText = Receiver.NtripController.State.ToString();
        }

        // Only Connected and CorrectionsApplied count as connected.
        IsConnected = Receiver.NtripController.State == NtripState.Connected ||
                      Receiver.NtripController.State == NtripState.CorrectionsApplied;
    }
}
