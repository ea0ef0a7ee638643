/*
 * Drives one NTRIP profile row in a management list, offering a context menu of actions whose set
 * depends on the running platform. Menu items and the Select command call private handlers for
 * editing, deleting, copying, exporting or sharing, and testing the profile. Export and share
 * raise events so a view can choose a file path, and the profile is then saved to that path. Copy
 * and delete read or change the stored profiles through IAppSettings, while edit and test show
 * messages carrying the profile.
 */
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration;

public partial class ManageNtripProfileMenuItemViewModel : ViewModelBase
{
    private readonly ILogger _logger;
    private readonly IAppSettings _settings;

    /// <summary>
    /// The toolkit source generator turns these fields into observable properties IsActive, Icon
    /// and Color, starting as false, Login and Gray5.
    /// </summary>
    [ObservableProperty]
    private bool isActive = false;

    [ObservableProperty]
    private AppIcon icon = AppIcon.Login;

    [ObservableProperty]
    private string color = HexColorValues.Gray5;

    public event EventHandler<BrowseFileEventArgs>? ShareFileRequested;
    public event EventHandler<BrowseFileEventArgs>? ExportFileRequested;

    public ManageNtripProfileMenuItemViewModel(NtripProfile ntripProfile, IAppSettings settings, IApplication app, ILogger logger)
    {
        Profile = ntripProfile;
        _settings = settings;
        _logger = logger;

        // Edit, Delete and Copy come first on every platform, and Test is appended last after any
        // platform items. On iOS the menu is Edit, Delete, Copy, Export, Share, Test. A platform
        // with no case here gets only Edit, Delete, Copy, Test.
        var result = new List<MenuItem>
            {
                new((arg) => ShowEdit(arg), StringResources.Edit, AppIcon.GoGearFill),
                new((arg) => Delete(arg), StringResources.Delete, AppIcon.Delete),
                new((arg) => Copy(arg), StringResources.ManageNtrip_CopyButton, AppIcon.Copy)
            };

        switch (app.Platform)
        {
            case ApplicationPlatform.Android:
                result.Add(new((arg) => Export(arg), StringResources.Export, AppIcon.Import));
                break;
            case ApplicationPlatform.iOS:
                result.Add(new((arg) => Export(arg), StringResources.Export, AppIcon.Import));
                result.Add(new((arg) => Share(arg), StringResources.ManageNtrip_ShareButton, AppIcon.Share));
                break;
            case ApplicationPlatform.Windows:
                result.Add(new((arg) => Share(arg), StringResources.ManageNtrip_ShareButton, AppIcon.Share));
                break;
        }

        // Test is exposed as its own property and also appears as the last menu entry.
        TestItem = new((arg) => ShowTest(arg), StringResources.ManageNtrip_TestButton, AppIcon.Connected);
        result.Add(TestItem);
        ContextMenu = result;
    }

    public MenuItem TestItem { get; }

    public IEnumerable<MenuItem> ContextMenu { get; }

    public NtripProfile Profile { get; }
    public string ProfileName => Profile.ProfileName;
    public string Caster => Profile.CasterAddress;

    private async Task Share(MenuItem arg)
    {
        await HandleFileActionAsync(ShareFileRequested, "Share", StringResources.ManageNtrip_ShareButton);
    }

    private async Task Export(MenuItem arg)
    {
        await HandleFileActionAsync(ExportFileRequested, "Export", StringResources.Export);
    }

    /// <summary>
    /// A subscriber to the matching event is required, or this throws after logging. The handler is
    /// awaited and is expected to fill in Filepath. For a profile named "Base" the suggested file
    /// name is "Base.json". With no path, nothing is saved and only a warning is logged.
    /// </summary>
    private async Task HandleFileActionAsync(EventHandler<BrowseFileEventArgs>? eventHandler, string action, string displayTitle)
    {
        _logger.LogInformation("{action} NTRIP profile {Profile}", action, ProfileName);
        if (eventHandler is null)
        {
            throw new InvalidOperationException($"No handler for {action} FileRequested");
        }
        var args = new BrowseFileEventArgs()
        {
            FileName = ProfileName + ".json",
            Title = string.Format(StringResources.ManageNtrip_ActionNtripProfileTitle, displayTitle)
        };
        await eventHandler.InvokeAsync(this, args);
        if (args.Filepath is not null)
        {
            // The save finishes before completion is reported, so the notified path already holds
            // the file.
            await Profile.SaveNtripProfile(args.Filepath);
            await args.NotifyBrowseCompleteAsync(args.Filepath);
        }
        else
        {
            _logger.LogWarning("Missing filepath to save NTRIP profile during {Action}", action);
        }
    }

    /// <summary>
    /// The generated SelectCommand opens the same edit screen as the Edit menu item.
    /// </summary>
    [RelayCommand]
    public async Task Select()
    {
        _logger.LogInformation("Selected NTRIP profile {0}", ProfileName);
        await ShowEdit();
    }

    /// <summary>
    /// A MoreOptionsCommand on the item takes the place of the default test message.
    /// </summary>
    private async Task ShowTest(MenuItem arg)
    {
        if (arg.MoreOptionsCommand is not null)
        {
            await arg.MoreOptionsCommand.ExecuteAsync(null);
        }
        else
        {
            _logger.LogInformation("Showing Test NTRIP profile {0}", ProfileName);
            TestNtripMessage message = new(Profile, false);
            await message.Show();
        }
    }

    private async Task Copy(MenuItem arg)
    {
        _logger.LogInformation("Copying NTRIP profile {0}", ProfileName);
        // One snapshot of the settings serves both name validation and the later save.
        var existingNtripSettings = _settings.DeserializeNtripSettings();

        // The suggested name is the current name plus the copy suffix, for example "Base" followed
        // by a space and the suffix. The validator returns an error text when any existing profile
        // has the same name ignoring case, and null when the name is free.
        TextInputMessage message = new(
            StringResources.ManageNtrip_ProfileNameLabel,
            ProfileName + " " + StringResources.ManageNtrip_CopySuffix,
            (s) => existingNtripSettings.Profiles?.Any(p => p.ProfileName.EqualsIgnoreCase(s)) == true ? StringResources.ManageNtrip_ProfileNameValidationError : null,
            StringResources.ManageNtrip_CopyProfileButton
        );

        message.AfterHidden(async t =>
        {
            if (t.IsOkSelected)
            {
                // The record copy keeps every other field and gets a fresh Guid, so its Id differs
                // from the source profile's.
                var newProfile = Profile with { ProfileName = t.TextValue, Id = Guid.NewGuid() };
                existingNtripSettings.Profiles.Add(newProfile);
                await _settings.SaveNtripSettings(existingNtripSettings);
            }
        });

        await message.Show();
    }

    private async Task Delete(MenuItem arg)
    {
        // Only the Delete action's callback sets this flag. Awaiting the notification waits for
        // the user's choice, so the flag is read afterwards.
        bool confirmDelete = false;
        BlockingUserNotification notification = await BlockingUserNotification.ShowWarning(
            StringResources.ManageNtrip_CannotUndoWarning,
            string.Format(StringResources.ManageNtrip_DeleteConfirmation, ProfileName),
            [
                NotificationAction.ForAction(() => confirmDelete = true, StringResources.Delete, isDestructive: true),
                NotificationAction.NoOp(StringResources.Cancel)
            ]
        );
        await notification;

        if (confirmDelete)
        {
            _logger.LogInformation("Deleting NTRIP profile {0}", ProfileName);
            // Delete reports failure as false, which shows an error toast naming the profile. The
            // toast result is discarded.
            var deleteSucceeded = await Profile.Delete(_settings);
            if (!deleteSucceeded)
            {
                _ = await ToastNotification.ShowError(string.Format(StringResources.ManageNtrip_DeleteFailedError, ProfileName));
            }
        }
    }

    /// <summary>
    /// Adapter that fits the menu item signature and ignores the item.
    /// </summary>
    private Task ShowEdit(MenuItem arg)
    {
        return ShowEdit();
    }

    private Task ShowEdit()
    {
        _logger.LogInformation("Show edit ntrip profile screen for {0}", ProfileName);
        EditNtripProfileMessage message = new(Profile);
        return message.Show();
    }
}
