/*
 * Pairs a routable screen message with the view model for the capture setup screen, where capture
 * is switched between automatic and manual before mapping starts. The message carries the active
 * map feature and a ShowStart flag. When the message is built from a URI, its query parameters are
 * decoded and held in _query until OnAppearing hands them to the view model once. The message's
 * lifecycle overrides forward each appear and disappear event to the view model. The view model
 * reads its feature and settings through Message, so it has nothing to work with until a message
 * is attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class CaptureSetupMessage : ScreenChangeMessage<CaptureSetupViewModel>, IRoutableScreenRequest {
    public string RouteName {
        get;
    } = "CaptureSetup";

    /// <summary>
    /// Constructor for showing the screen from code. ShowStart defaults to true, and with that
    /// value Close resumes editing or cancels instead of saving settings.
    /// </summary>
    public CaptureSetupMessage(MapFeatureViewModel activeMapFeature, bool showStart = true): base(ViewContext.None) {
        ActiveMapFeature = activeMapFeature;
        ShowStart = showStart;

        Type = ScreenRequestType.Show;
    }

    public MapFeatureViewModel ActiveMapFeature {
        get;
    }

    public bool ShowStart {
        get;
    }

    NameValueCollection _query;

    /// <summary>
    /// Routing constructor used by Create. ActiveMapFeature and ShowStart are assigned only by the
    /// other constructor, so on this path they stay null and false.
    /// </summary>
    CaptureSetupMessage(Uri uri) : base(uri) {
    }

    public static CaptureSetupMessage Create(Uri uri) {
        return new CaptureSetupMessage(uri);
    }

    /// <summary>
    /// Values are URL-decoded before storing, so "a%20b" becomes "a b". The collection is passed on
    /// at once, which reaches the view model only if one is already attached. It is also kept in
    /// _query so OnAppearing can replay it once the view model exists.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters) {
        var query = new NameValueCollection();
        foreach (var kvp in parameters) {
            query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }

        _query = query;
        HandleQueryParameters(query);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow) {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null) {
            ViewModel.HandleQueryParameters(_query);
        }
        // Cleared after use so that a later reshow does not apply the same parameters again.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow) {
        // Runs the view model first and the base second, the reverse of the order used in
        // OnAppearing.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost) {
        if (ViewModel != null) {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs) {
        if (ViewModel != null) {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model sets Cancel, the disappearing stops here and the base handler is
            // skipped.
            if (cancelEventArgs.Cancel) {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection) {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

public class CaptureSetupViewModel : ScreenViewModel<CaptureSetupMessage> {
    private AsyncRelayCommand _closeCommand;

    private string _headerText;

    private bool _isAuto;

    private bool _showStartButton;

    private AsyncRelayCommand _startCommand;

    public CaptureSetupViewModel(ILogger logger): base(logger) {
    }

    public bool ShowStartButton {
        get => _showStartButton;
        set => SetProperty(ref _showStartButton, value);
    }

    /// <summary>
    /// Null until a message is attached; CaptureSettings, Start and Close all read through it.
    /// </summary>
    public MapFeatureViewModel ActiveMapFeature => Message?.ActiveMapFeature;

    public AutomatedCaptureSettingsViewModel CaptureSettings => ActiveMapFeature?.Map?.AutomatedCaptureSettings;

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    public string HeaderText {
        // Falls back to the resource string while no header has been set, and setting null brings
        // the fallback back. The setter raises no change notification.
        get => _headerText ?? Properties.StringResources.CaptureSetup_GpsCaptureMethod;
        set => _headerText = value;
    }

    public AsyncRelayCommand StartCommand => _startCommand ??= new AsyncRelayCommand(Start);

    public bool IsAuto {
        get => _isAuto;
        set {
            if (SetProperty(ref _isAuto, value)) {
                OnPropertyChanged(nameof(IsManual));
                // Automatic capture and visible capture settings are kept as one flag; nothing is
                // set while CaptureSettings is null.
                if (CaptureSettings != null) {
                    CaptureSettings.ShowCaptureSettings = value;
                }
            }
        }
    }

    /// <summary>
    /// Inverse of IsAuto with no field of its own. Setting IsManual to true sets IsAuto to false,
    /// and the IsAuto setter raises both notifications.
    /// </summary>
    public bool IsManual {
        get => !IsAuto;
        set => IsAuto = !value;
    }

    public override async Task OnAppearing(CaptureSetupMessage message) {
        await base.OnAppearing(message);

        // CaptureSettings is computed from Message, so bindings are told to read it again now that
        // the message is in place.
        OnPropertyChanged(nameof(CaptureSettings));

        ShowStartButton = Message.ShowStart;

        if (CaptureSettings != null) {
            await CaptureSettings.Load().ConfigureAwait(false);

            // Loaded settings can only switch the screen to automatic mode. When
            // ShowCaptureSettings is false, IsAuto keeps whatever value it had before.
            if (CaptureSettings.ShowCaptureSettings) {
                IsAuto = true;
            }
        }
    }

    /// <summary>
    /// Failures from Save or StartMapping are logged and swallowed. TryHide runs in either case, so
    /// the screen closes even when mapping did not start.
    /// </summary>
    private async Task Start() {
        try {
            await CaptureSettings.Save();
            await ActiveMapFeature.StartMapping();
        } catch (Exception x) {
            Logger.LogError(x, x.Message);
        }

        await Message.TryHide();
    }

    private async Task Close() {
        if (Message == null) {
            throw new InvalidOperationException("View model was not loaded when cancel was invoked");
        }

        // With ShowStart true, closing does not save settings. It resumes editing in the map's
        // last edit mode, choosing mouse edit when that was the last mode and manual capture
        // otherwise. If the feature cannot be edited manually, the feature's cancel command runs
        // instead.
        if (Message.ShowStart) {
            if (ActiveMapFeature.CanManualEdit) {
                GeometryEditMode editMode = ActiveMapFeature.Map.LastEditMode;
                if (editMode == GeometryEditMode.MouseEdit) {
                    ActiveMapFeature.Map.IsMouseEdit = true;
                }
                else {
                    ActiveMapFeature.Map.IsManualCapture = true;
                }

                await ActiveMapFeature.StartMapping();
            }
            else {
                await ActiveMapFeature.CancelCommand.ExecuteAsync(null);
            }
        }
        else {
            // With ShowStart false, settings are saved when they exist and the mapping buttons are
            // rebuilt for the feature's type. Message.Hide then runs for both branches.
            if (CaptureSettings != null) {
                await CaptureSettings.Save();
            }
            ActiveMapFeature?.SetupMappingButtons(ActiveMapFeature.Type);
        }

        await Message.Hide();
    }
}
