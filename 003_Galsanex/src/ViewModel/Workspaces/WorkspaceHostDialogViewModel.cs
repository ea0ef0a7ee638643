using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Devices;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex.ViewModel.Workspaces;

/// <summary>
/// View model for the workspace host screen.
/// </summary>
/// <param name="storage">The storage object.</param>
/// <param name="app">The application object.</param>
/// <param name="appSettings">The app settings object.</param>
/// <param name="logger">The logger for the application.</param>
/// <param name="importService">Service for importing records.</param>
/// <param name="accountManager">Object for managing user accounts.</param>
/// <param name="referenceLayerManager">The reference layer manager.</param>
/// <param name="diskSpaceService">Service for checking available disk space.</param>
/// <param name="shortcutCaptureService">Service for capturing ST12 shortcut events.</param>
/// <param name="shortcutStore">Store for persisted ST12 shortcut definitions.</param>
/// <param name="geoLocationManager">The geolocation manager.</param>
/// <param name="userAccessService">Service for checking user access.</param>
public class WorkspaceHostDialogViewModel(
    IProjectStorage storage,
    IApplication app,
    IAppSettings appSettings,
    IImportService importService,
    ILogger logger,
    IAccountManager accountManager,
    IReferenceLayerManager referenceLayerManager,
    IDiskSpaceService diskSpaceService,
    IShortcutCaptureService shortcutCaptureService,
    IShortcutStore shortcutStore,
    IGeolocationManager geoLocationManager,
    IUserAccessService userAccessService)
    : ScreenViewModel<WorkspaceHostDialogMessage>
{
    private AsyncRelayCommand? _closeCommand;

    /// <summary>
    /// Gets the command to close the dialog.
    /// </summary>
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    /// <summary>
    /// Gets the workspace host view model.
    /// </summary>
    public WorkspaceHostViewModel ViewModel { get; } = new(
        storage,
        app,
        appSettings,
        importService,
        logger,
        accountManager,
        referenceLayerManager,
        diskSpaceService,
        shortcutCaptureService,
        shortcutStore,
        geoLocationManager,
        userAccessService)
    {
        ShowAddButton = false,
    };

    /// <inheritdoc />
    public override Task OnDisappeared(WorkspaceHostDialogMessage message)
    {
        // Unsubscribes here and again in Dispose, so a dialog that is disposed without
        // disappearing never stays subscribed to navigation events. Removing a handler that is not
        // attached has no effect.
        ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreen;
        return base.OnDisappeared(message);
    }

    /// <inheritdoc />
    public override async Task OnAppearing(WorkspaceHostDialogMessage message)
    {
        // Subscribes before the workspace is shown, so any navigation request raised while the
        // workspace loads also hides the dialog.
        ScreenChangerHub.PreviewShowScreenRequested += OnPreviewShowScreen;

        await ViewModel.OnShow(message).ConfigureAwait(false);

        await base.OnAppearing(message).ConfigureAwait(false);

        // The dialog always shows the details screen's full field set, so the details are loaded
        // here when OnShow has not loaded them. The details' own message is reused when it exists.
        // Otherwise a new Refresh message is built.
        if (!ViewModel.RecordDetails.Loaded)
        {
            // Always load all fields for a dialog.
            await ViewModel.RecordDetails.Load(ViewModel.RecordDetails.Message ?? new WorkspaceDetailsMessage(ViewModel)
            {
                Type = ScreenRequestType.Refresh,
            });
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreen;
        base.Dispose(disposing);
    }

    /// <summary>
    /// This is async void because it is an event handler. The hide is passed to e.HandleAsync so
    /// the hub can wait for the dialog to close before it shows the requested screen.
    /// </summary>
    private async void OnPreviewShowScreen(object? sender, PreviewScreenRequestEventArgs e)
    {
        // Refresh requests reload the current screen rather than navigate, so the dialog stays
        // open for them.
        if (e.Request.Message.Type == ScreenRequestType.Refresh)
        {
            // Not navigation type request.
            return;
        }

        ViewModel.Logger.LogInformation($"Hiding workspace dialog to show {e.Request.Message}");

        await e.HandleAsync(async() =>
        {
            await Message.Hide();
        });
    }

    /// <summary>
    /// TryHide is used here and Hide is used for navigation. This lets a user close be declined,
    /// while a navigation always hides the dialog.
    /// </summary>
    private async Task Close() => await Message.TryHide();
}
