/*
 * Builds the settings menu with three entries: GNSS connection, location settings and preferences.
 * Each entry opens its own screen. When the menu was opened as the main request, the handlers hide
 * it before showing the next screen, and the preferences handler also shows the menu again once
 * preferences is hidden. Menu and HeaderText are linked, so setting Menu back to the SettingsMenu
 * list sets the header to the settings title. ProjectClosureConfirmation asks the user before the
 * active project is closed and reports whether it went ahead. CloseCommand puts the root menu back
 * when needed and then hides the screen.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public class SettingsMenuViewModel : ScreenViewModel<SettingsMenuMessage>
{
    private AsyncRelayCommand? _closeCommand;
    private string? _headerText;
    private IReadOnlyList<MenuItem>? _menu;

    private readonly IProjectManager _projectManager;
    private readonly IViewNavigation _viewHost;

    public SettingsMenuViewModel(IApplication app, IDataStorage storage, ILogger logger, IAppSettings settings,
        IProjectManager projectManager, IViewNavigation viewHost) : base(logger)
    {
        App = app;
        Storage = storage;
        Settings = settings;

        _projectManager = projectManager;
        _viewHost = viewHost;

        // All three entries share this text color.
        const string color = "#5f5f5f";

        SettingsMenu =
        [
            // Position button
            new MenuItem(ShowGnssConfig, StringResources.SettingsMenu_GpsConnection, AppIcon.GpsConfig)
            {
                Color = color
            },

            // Location settings button
            new MenuItem(ShowLocationSettings, StringResources.LocationSettings, AppIcon.CompassLocationSettingsIcon)
            {
                Color = color
            },

            // Preferences button
            new MenuItem(ShowPreferences, StringResources.SettingsMenu_Preferences, AppIcon.Settings)
            {
                Color = color
            },
        ];

        // Going through the setter also sets HeaderText, because the value is the SettingsMenu
        // instance.
        Menu = SettingsMenu;
    }

    public IApplication App { get; }

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    public string? HeaderText
    {
        get => _headerText;
        set => SetProperty(ref _headerText, value);
    }

    public IReadOnlyList<MenuItem>? Menu
    {
        get => _menu;
        set
        {
            // An unchanged value returns here, so HeaderText stays as it was.
            if (!SetProperty(ref _menu, value))
            {
                return;
            }

            // List does not override Equals, so only the SettingsMenu instance itself sets the
            // header; any other list leaves the old header text.
            if (Equals(value, SettingsMenu))
            {
                HeaderText = StringResources.Settings;
            }
        }
    }

    public override async Task OnAppeared(SettingsMenuMessage message)
    {
        await base.OnAppeared(message);
    }

    public IAppSettings Settings { get; }

    public List<MenuItem>? SettingsMenu { get; }

    public IDataStorage? Storage { get; }

    /// <summary>
    /// Returns true when no project is active or the user chose to close it, and false when the
    /// user cancelled.
    /// </summary>
    public async Task<bool> ProjectClosureConfirmation()
    {
        if (_projectManager.ActiveStorage != null)
        {
            var cancelled = false;

            // Only the cancel action sets the flag; the close action does nothing, so the flow
            // falls through to closing.
            var notification = await BlockingUserNotification.ShowNormal(
                StringResources.SettingsMenu_CloseProjectPrompt,
                StringResources.SettingsMenu_OpenProject,
                [
                    NotificationAction.NoOp(StringResources.SettingsMenu_CloseProject),
                    NotificationAction.ForAction(() =>
                    {
                        cancelled = true;
                    }, StringResources.Cancel, true)
                ]
            );

            // The flag is read only after this await has finished.
            await notification;

            if (cancelled)
            {
                // Do not close the project. The user canceled.
                return false;
            }

            // close the active project
            await _viewHost.NavigateHome().ConfigureAwait(false);
            await _projectManager.CloseActiveProject(false).ConfigureAwait(false);
        }

        return true;
    }

    private async Task ShowLocationSettings(MenuItem arg)
    {
        // We must close this view before the GPS page will open.
        if(Message?.Type == ScreenRequestType.ShowMain)
        {
            await Message.Hide();
        }

        var screen = new LocationSourceSettingsMessage();
        await screen.Show();
    }

    private async Task ShowGnssConfig(MenuItem obj)
    {
        // We must close this view before the GPS page will open.
        if (Message?.Type == ScreenRequestType.ShowMain)
        {
            await Message.Hide();
        }

        var screen = new GnssConfigurationMessage();
        await screen.Show();
    }

    private async Task ShowPreferences(MenuItem arg)
    {
        // The request is held in a local, so the callback shows this same request again.
        var settings = Message;

        // We must close this view before the preferences page will open.
        if (settings?.Type == ScreenRequestType.ShowMain)
        {
            await settings.Hide();
        }

        var screen = new ApplicationPreferencesMessage();

        if (settings != null)
        {
            // Once preferences is hidden, the menu is shown again; the Show call is not awaited.
            screen.AfterHidden(_ =>
            {
                settings.Show();
            });
        }

        await screen.Show();
    }

    private async Task Close()
    {
        // On a first show the root menu is put back before hiding; on a reshow Menu is left
        // unchanged.
        if (!Equals(Menu, SettingsMenu) && !Message!.IsReshow)
        {
            Menu = SettingsMenu;
        }

        await Message!.TryHide().ConfigureAwait(false);
    }
}
