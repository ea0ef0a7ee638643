/*
 * Backs a screen for viewing and editing who can access a project and whether each member is an
 * admin or an editor. OnAppearing builds the editable list from the message's project users.
 * Invite, delete and role toggles change only that list and _deletedUsers until SelectOk pushes
 * the changes to the cloud: first adds, then role edits, then revokes, with a retry prompt on
 * failure. For projects with a local copy, the project is opened and its user table synced in the
 * background to decide AccessRestricted. The commands dereference ProjectUserPermissions, so
 * OnAppearing must run before any of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.Auth;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public class SelectProjectUserRolesViewModel : ScreenViewModel<SelectProjectUserRolesMessage>
{
    /// <summary>
    /// Removed entries that already existed in the cloud (UserAdded true), waiting to be revoked in
    /// SelectOk. Entries leave this list as each revoke succeeds, so a retry only revokes the ones
    /// that failed.
    /// </summary>
    private readonly List<UserPermissions> _deletedUsers = [];
    private readonly IAccountManager _accountManager;
    private readonly ICloudProjectManager _cloudProjectManager;
    private readonly ILogger _logger;
    private readonly IProjectManager _projectManager;
    private readonly IViewModelLocator _viewModelLocator;
    /// <summary>
    /// Stays false for cloud-only and newly uploaded projects, because only the local-copy branch
    /// of OnAppearing sets it.
    /// </summary>
    private bool _accessRestricted;
    private AsyncRelayCommand? _backCommand;
    private AsyncRelayCommand? _cancelCommand;
    private AsyncRelayCommand<UserPermissions>? _deleteUserCommand;
    private AsyncRelayCommand? _inviteCommand;
    private ObservableCollection<UserPermissions>? _projectUserPermissions;
    private AsyncRelayCommand? _rolesHelpCommand;
    private AsyncRelayCommand? _selectOkCommand;
    private bool _showEditOptions;
    private HomeScreenViewModel? _homeScreenViewModel;
    private bool _projectHasLocalCopy;

    /// <summary>
    /// Resolved lazily on first use; only used after a successful save to refresh the project list.
    /// </summary>
    private HomeScreenViewModel? HomeScreenViewModel =>
        _homeScreenViewModel ??= _viewModelLocator.GetViewModel<HomeScreenViewModel>();

    public SelectProjectUserRolesViewModel(IAccountManager accountManager, 
        IViewModelLocator viewModelLocator, 
        ICloudProjectManager cloudProjectManager, 
        IApplication app, 
        ILogger logger, 
        IProjectManager projectManager)
    {
        _accountManager = accountManager;
        _viewModelLocator = viewModelLocator;
        App = app;
        _cloudProjectManager = cloudProjectManager;
        _logger = logger;
        _projectManager = projectManager;
        // Nothing in this class sets it back to false.
        ShowEditOptions = true;
    }

    public bool AccessRestricted
    {
        get => _accessRestricted;
        set => SetProperty(ref _accessRestricted, value);
    }

    public IApplication App { get; }

    /// <summary>
    /// Each command is created on first access and then reused, so bindings always see the same
    /// instance.
    /// </summary>
    public AsyncRelayCommand BackCommand => _backCommand ??= new AsyncRelayCommand(GoBack);

    public AsyncRelayCommand CancelCommand => _cancelCommand ??= new AsyncRelayCommand(Cancel);

    public AsyncRelayCommand<UserPermissions> DeleteUserCommand =>
        _deleteUserCommand ??= new AsyncRelayCommand<UserPermissions>(ConfirmDeleteUser);

    public AsyncRelayCommand InviteCommand => _inviteCommand ??= new AsyncRelayCommand(ShowInvite);

    public ObservableCollection<UserPermissions>? ProjectUserPermissions
    {
        get => _projectUserPermissions;
        set => SetProperty(ref _projectUserPermissions, value);
    }

    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk);

    public bool ShowEditOptions
    {
        get => _showEditOptions;
        set => SetProperty(ref _showEditOptions, value);
    }

    public AsyncRelayCommand ShowRolesHelpCommand => _rolesHelpCommand ??= new AsyncRelayCommand(ShowRolesHelp);

    public override async Task OnAppearing(SelectProjectUserRolesMessage message)
    {
        ProjectUserPermissions = new ObservableCollection<UserPermissions>(message.ProjectUsers
            .Where(u => u.Role != Role.Unassigned && !string.IsNullOrEmpty(u.Email))
            .Select(x => new UserPermissions(x)
            {
                UserAdded = !string.IsNullOrEmpty(x.Id) && x.Id != x.Email
            })
            .OrderBy(x => x.Email));

        // The access checks below read base.Message, so they come after the base call.
        await base.OnAppearing(message);
        
        // Cloud-only storage has no local copy, so there is no local user table to open and sync.
        _projectHasLocalCopy = message.StorageInfo is not CloudStorageInfo;
        if (_projectHasLocalCopy && !message.IsNewlyUploadedProject)
        {
            // Set the project open so we can connect and update the users table for the project to make sure we have
            // the most current member list to verify that they have necessary permissions
            var storage = await _projectManager.SetActiveProject(base.Message.StorageInfo);
            
            // Starting value until the background sync finishes: a null CurrentUser or a user
            // without Admin counts as restricted.
            AccessRestricted = storage.CurrentUser?.HasPermission(Permissions.Admin) != true;

            // Not awaited, so the screen stays usable while the sync runs; exceptions are passed
            // to the logger.
            Task.Run(() => UpdateCurrentAccess(storage)).SafeFireAndForget(_logger);
        }
    }

    /// <summary>
    /// Shows a progress message while syncing. A failed sync is only logged and the progress
    /// message is still hidden, so the permission check below then runs against whatever user data
    /// the storage already holds.
    /// </summary>
    private async Task UpdateCurrentAccess(IProjectStorage storage)
    {
        // Run this on a background thread since it is expensive

        var vm = await ProgressMessage.ShowAsync(Galsanex.Properties.StringResources.ProjectUserRoles_VerifyingAccess);

        try
        {
            try
            {
                _logger.LogDebug("Synchronizing user table to make sure user permissions are up to date");
                await storage.SyncUserTable(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to update user table");
            }
        }
        finally
        {
            await vm.TryHide();
        }

        // The check returns a non-null result when the user lacks Admin, which makes
        // AccessRestricted true; a null result clears the restriction.
        AccessRestricted = await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(storage.CurrentUser,
            Permissions.Admin, Galsanex.Properties.StringResources.ProjectUserRoles_NoManagePermission) is not null;
    }

    private Task ShowRolesHelp()
    {
        var vm = new RolesHelpMessage();

        return vm.Show();
    }

    private async Task ShowInvite()
    {
        // Non-admins get an error instead of the invite dialog.
        if (AccessRestricted)
        {
            await UserNotification.ShowError(Galsanex.Properties.StringResources.ProjectFolderPicker_AccessDenied,
                Galsanex.Properties.StringResources.ProjectFolderPicker_AdminRequired);
            return;
        }
        
        var vm = new InviteUsersToProjectMessage(base.Message.StorageInfo);
        // The callback merges the chosen users into the list once the invite dialog closes.
        vm.AfterHidden(async m => await OnInviteUsersHidden(m));

        await vm.Show();
    }

    private async Task OnInviteUsersHidden(InviteUsersToProjectMessage arg)
    {
        // A null selection means the dialog was dismissed without choosing anyone.
        if (arg.SelectedUsers == null)
        {
            return;
        }

        // Emails in the list must be unique here, because ToDictionary throws on a repeated key.
        var users = ProjectUserPermissions!.ToDictionary(u => u.Email);
        // The list is changed on the UI thread because the view binds to it.
        await App.InvokeOnUIAsync(() =>
        {
            foreach (var cloudUser in arg.SelectedUsers)
            {
                if (!users.ContainsKey(cloudUser.Email))
                {
                    // New entries are built from the cloud user without setting UserAdded, so
                    // HasChanges and SelectOk treat them as pending invites.
                    ProjectUserPermissions!.Add(new UserPermissions(cloudUser));
                }
                else
                {
                    _logger.LogDebug("{email} was already added to the project", cloudUser.Email);
                }
            }
        });
    }

    private async Task ConfirmDeleteUser(UserPermissions? arg)
    {
        // The last remaining entry can never be removed, because a project must keep at least one
        // member.
        if (ProjectUserPermissions!.Count == 1)
        {
            await UserNotification.ShowWarning(Galsanex.Properties.StringResources.ProjectUserRoles_CannotRemoveAllUsers,
                Galsanex.Properties.StringResources.ProjectUserRoles_InvalidProjectConfig);

            return;
        }
        
        var confirmRevoke = false;

        // The outer task completes once the warning is shown and yields a second task that
        // completes when the user picks an action, so both awaits are needed before confirmRevoke
        // can be read.
        await await BlockingUserNotification.ShowWarning(
            string.Format(Galsanex.Properties.StringResources.ProjectUserRoles_ConfirmRevokeAccess, arg!.Email),
            Galsanex.Properties.StringResources.ProjectUserRoles_RevokeUserAccess,
            NotificationAction.ForAction(() => confirmRevoke = true,
                Galsanex.Properties.StringResources.ProjectUserRoles_RevokeAccess, isDefaultAction: true),
            NotificationAction.NoOp(Galsanex.Properties.StringResources.Cancel));

        if (confirmRevoke)
        {
            if (arg.ProjectUser.Role == Role.Owner && !ProjectUserPermissions.Any(u => u.IsAdmin))
            {
                // User is trying to remove the owner without a new owner designated
                await UserNotification.ShowWarning(Galsanex.Properties.StringResources.ProjectUserRoles_CannotRemoveOwner,
                    Galsanex.Properties.StringResources.ProjectUserRoles_InvalidProjectConfig);

                return;
            }
            
            // Removal is local only; the cloud is not touched until SelectOk.
            ProjectUserPermissions.Remove(arg);

            // Pending invites were never sent to the cloud, so dropping them from the list is
            // enough and nothing needs revoking.
            if (arg.UserAdded == true)
            {
                _deletedUsers.Add(arg);
            }
        }
    }

    private async Task SelectOk()
    {
        // Checks run in this order: with no changes the screen just closes; a restricted user is
        // told so and the screen closes; with no admin left the screen stays open so the user can
        // fix the roles.
        if (!HasChanges())
        {
            _logger.LogInformation("No changes to save in project user permissions");
            await Message.Hide();

            return;
        }
        
        if (AccessRestricted)
        {
            _ = await UserNotification.ShowError(Galsanex.Properties.StringResources.ProjectFolderPicker_AccessDenied,
                Galsanex.Properties.StringResources.ProjectFolderPicker_AdminRequired);
            
            await Message.Hide();
            return;
        }

        if (!ProjectUserPermissions!.Any(u => u.IsAdmin))
        {
            // Need to at least have 1 admin in the project
            await UserNotification.ShowWarning(Galsanex.Properties.StringResources.ProjectUserRoles_AdminRequired,
                Galsanex.Properties.StringResources.ProjectUserRoles_ProjectAdminRequired);

            return;
        }

        var userRemovedThemselves = false;
        var currentUser = _accountManager.ActiveAccount;
        // Checked before any cloud call, because successful revokes remove entries from
        // _deletedUsers.
        if (_deletedUsers.Any(x => x.Email == currentUser.Email))
        {
            userRemovedThemselves = true;
        }

        var vm = new ProgressMessage(Galsanex.Properties.StringResources.ProjectUserRoles_UpdatingPermissions);
        // ConfigureAwait(false) lets the rest of this method continue off the UI thread.
        await vm.Show().ConfigureAwait(false);

        Exception? error = null;

        // Perform edits before deletions so that it can denote ownership changes before removing the current owner
        var users = ProjectUserPermissions.OrderByDescending(u => u.ProjectUser.Id != _projectManager.ActiveStorageInfo?.UserId).ToList();
        
        // OrderByDescending on a bool puts true first. Every other member is processed before the
        // active storage's own user, so that user keeps their rights while changing everyone else.
        foreach (var permissions in users)
        {
            try
            {
                // Pending entries are added with a role name string and then marked as added, so a
                // retry does not add them a second time.
                if (permissions.UserAdded != true)
                {
                    await _cloudProjectManager.AddUserToProject(Message.StorageInfo.ProjectId, permissions.Email,
                        permissions.IsAdmin ? "Admin" : "Editor");

                    permissions.UserAdded = true;
                    continue;
                }

                // Every existing member except an owner who stays admin gets an EditUserRole call,
                // even when their role did not change. An owner whose admin flag is cleared is
                // demoted to Editor.
                if (permissions.ProjectUser.Role == Role.Owner)
                {
                    if (permissions.IsAdmin)
                    {
                        // They are already an owner
                        _logger.LogDebug("Keeping the owner designation for {email}", permissions.Email);
                        continue;
                    }

                    // Transferring ownership away from the user to another member
                    _logger.LogWarning("Changing owner designation for project user {email}", permissions.Email);
                }

                // Ok to change owner
                await _cloudProjectManager.EditUserRole(
                    new EditProjectUserRoleRequest(Message.StorageInfo.ProjectId, permissions.ProjectUser.Id,
                        permissions.IsAdmin ? Role.Admin : Role.Editor));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add/edit project user");
                if (permissions.UserAdded != true)
                {
                    permissions.UserAdded = false;
                }
                // Only the first error is kept, and the loop goes on so the other users are still
                // attempted.
                error ??= ex;
            }
        }

        // Revokes run only if every add and edit succeeded, so an owner is never removed before an
        // ownership change has gone through.
        if (error == null)
        {
            // A copy is iterated because successful revokes remove entries from _deletedUsers
            // inside the loop.
            var toDelete = _deletedUsers.ToArray();
            
            // Actually revoke access last so that they retain permissions to change things in the project until the 
            // very end and so that project ownership can be transferred before removing the original project owner
            foreach (var permissions in toDelete)
            {
                try
                {
                    await _cloudProjectManager.RevokeUserFromProject(Message.StorageInfo.ProjectId, permissions.ProjectUser.Id);

                    // Is actually removed from project, so no longer needed
                    _deletedUsers.Remove(permissions);
                }
                catch (Exception ex)
                {
                    // Usually happens if the project doesn't exist in the cloud
                    _logger.LogError(ex, "Failed to revoke project user access");
                    error ??= ex;
                }
            }
        }
        
        if (error == null)
        {
            // On full success the pending revokes are discarded.
            _deletedUsers.Clear();
        }
        
        await vm.Hide();

        // See if we should show the failure path
        if (ProjectUserPermissions.Any(x => x.UserAdded != true) || error != null)
        {
            // Pending adds are listed first and unrevoked users after a space. For example,
            // pending "b@x" and "c@x" plus unrevoked "d@x" give "b@x,c@x d@x". Trim removes the
            // leading space when no adds failed.
            var failedEmails = string.Join(",", ProjectUserPermissions.Where(x => x.UserAdded != true)
                .Select(x => x.Email));

            // Add removed as well in case we messed up pairing users to errors
            if (_deletedUsers.Count > 0)
            {
                failedEmails += " " + string.Join(",", _deletedUsers.Select(x => x.Email));
                failedEmails = failedEmails.Trim();
            }
            
            // Retry runs SelectOk again. HasChanges is still true because failed adds stay pending
            // and failed revokes stay in _deletedUsers.
            var retryAction = NotificationAction.ForAction(async () => await SelectOk(),
                Galsanex.Properties.StringResources.Retry, isDefaultAction: true);
            
            // Cancel closes the screen through Completed, leaving any failed changes unsaved.
            await UserNotification.ShowError(string.Format(Galsanex.Properties.StringResources.ProjectUserRoles_FailedToEditUsers, failedEmails),
                Galsanex.Properties.StringResources.ProjectUserRoles_ManageProjectAccess, retryAction,
                NotificationAction.ForAction(Completed,
                    Galsanex.Properties.StringResources.Cancel, true));

            return;
        }

        // Closes the project opened in OnAppearing before the local copy may be deleted.
        await _projectManager.CloseActiveProject(false);

        // See if they removed their own access to a local project
        // If so, prompt them if they want to delete it or not
        if (userRemovedThemselves && _projectHasLocalCopy)
        {
            // Delete it since they don't have access anymore and may not be able to reconnect to the cloud storage
            var confirmProjectDeletion = false;
            await await BlockingUserNotification.ShowWarning(Galsanex.Properties.StringResources.ProjectUserRoles_RemovedSelfFromProject,
                Galsanex.Properties.StringResources.ProjectUserRoles_ProjectCleanUp,
                NotificationAction.ForAction(() => confirmProjectDeletion = true,
                    Galsanex.Properties.StringResources.ProjectUserRoles_DeleteLocalCopy, isDefaultAction: true),
                NotificationAction.NoOp(
                    Galsanex.Properties.StringResources.ProjectUserRoles_KeepLocalCopy));

            if (confirmProjectDeletion)
            {
                // A copy of the storage info with IsLocal forced to true is passed, and the
                // cloud-deletion prompt is turned off.
                await _projectManager.DeleteProject(Message.StorageInfo with
                {
                    IsLocal = true
                }, promptCloudDeletion: false);
            }
        }

        // Show a success message that things were changed
        await UserNotification.ShowSuccess(Galsanex.Properties.StringResources.ProjectUserRoles_SuccessfullyUpdated,
            Galsanex.Properties.StringResources.ProjectUserRoles_ProjectShared,
            NotificationAction.ForAction(Completed, Galsanex.Properties.StringResources.OK, true));

        // Try to sync the projects after the settings are back, but don't need to wait for it to complete
        Task.Run(async () =>
        {
            // See if user is still in the project
            if (!userRemovedThemselves && _projectHasLocalCopy)
            {
                // Try to sync user table since we may have changed permissions before location permissions and before
                // we were ever synced with the backend
                _logger.LogDebug("Synchronizing user table");
                // The null-conditional skips the sync when no storage is active.
                _projectManager.ActiveStorage?.SyncUserTable(CancellationToken.None);
            }

            _logger.LogDebug("Refreshing projects");

            // Refreshes the home screen's project list so it shows the new sharing state.
            await HomeScreenViewModel!.Refresh();
        }).SafeFireAndForget(_logger);
    }

    /// <summary>
    /// Reports a change when a revoke is queued, an entry is still pending, or an entry's admin
    /// flag differs from its original role.
    /// </summary>
    private bool HasChanges()
    {
        if (_deletedUsers.Count > 0)
        {
            return true;
        }

        foreach (var permission in ProjectUserPermissions!)
        {
            if (permission.UserAdded != true)
            {
                return true;
            }

            var user = Message.ProjectUsers.FirstOrDefault(u => u.Email == permission.Email);
            // Owner and Admin both count as admin. For example, an original Editor whose IsAdmin
            // is now true is a change.
            var admin = user != null && (user.Role == Role.Owner || user.Role == Role.Admin);
            if (permission.IsAdmin != admin)
            {
                // Role changed
                return true;
            }
        }

        return false;
    }

    private async Task Cancel()
    {
        // Pending invites would be lost on cancel, so the user is asked to confirm first; Yes runs
        // Completed and No leaves the screen open.
        if (ProjectUserPermissions!.Any(p => p.UserAdded != true))
        {
            await UserNotification.ShowWarning(Galsanex.Properties.StringResources.ProjectUserRoles_CancelInvitationConfirm,
                Galsanex.Properties.StringResources.ProjectUserRoles_CancelInvitation, NotificationAction.ForAction(Completed,
                    Galsanex.Properties.StringResources.Yes, true), NotificationAction.NoOp(Galsanex.Properties.StringResources.No));
        }
        else
        {
            await Completed();
        }
    }

    private async Task Completed()
    {
        // Marks the message as completed before hiding it; GoBack hides the message without
        // setting this.
        Message.HasCompleted = true;

        await Message.TryHide().ConfigureAwait(false);
    }

    private async Task GoBack()
    {
        await Message.Hide();
    }
}
