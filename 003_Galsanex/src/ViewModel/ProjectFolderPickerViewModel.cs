/*
 * Backs a dialog where the user picks a slash-separated folder path for a project, or just returns
 * a path when no project is passed. When the dialog appears, it activates the project's storage
 * and decides whether the current user may change folders. It then builds a tree of ProjectFolder
 * nodes from the folder paths of all registered projects, and expands and selects the branch of
 * the starting path. Each node is given this view model, and ShouldAddFolder, OnFolderAdded and
 * OnSelectionChanged keep the selection and the list of newly added folders in step with the tree.
 * On OK the chosen path is saved to the project registry or handed back through the message, and
 * the dialog is hidden.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Auth;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public class ProjectFolderPickerViewModel : ScreenViewModel<ProjectFolderPickerMessage>
{
    /// <summary>
    /// True when the current user lacks Permissions.All. OnAppeared sets it first from the cached
    /// user, and UpdateCurrentAccess refreshes it in the background, so a SelectOk before that
    /// finishes sees the first value.
    /// </summary>
    private bool _accessRestricted;

    private ProjectFolder _selectedItem;
    private ProjectFolder _homeFolder;
    private AsyncRelayCommand _closeCommand;
    private AsyncRelayCommand _selectOkCommand;

    private readonly IProjectRegistry _projectRegistry;
    private readonly IProjectManager _projectManager;
    private IProjectStorage? _projectStorage;
    /// <summary>
    /// Folder path the dialog opened with; SelectOk only saves or reports a path that differs from
    /// it.
    /// </summary>
    private string _originalPath;
    /// <summary>
    /// Paths of folders created in this session. ShouldAddFolder treats the longest as the deepest
    /// and prunes entries from here and from the tree.
    /// </summary>
    private List<string> _addedFolderPaths = [];

    public ProjectFolderPickerViewModel(IApplication app, IProjectRegistry projectRegistry, ILogger logger, IProjectManager storageManager) : base(logger)
    {
        App = app;
        _projectRegistry = projectRegistry;
        _projectManager = storageManager;
    }

    public IApplication App { get; }

    public ProjectFolder HomeFolder
    {
        get => _homeFolder;
        set
        {
            // Only a real change runs the check. 'is not > 0' matches both null Children and a
            // count of zero, so an empty tree starts the root's add-folder command at once without
            // awaiting it.
            if (SetProperty(ref _homeFolder, value))
            {
                if (value.Children?.Count is not > 0)
                {
                    value.AddFolderCommand.ExecuteAsync(null).SafeFireAndForget(Logger);
                }
            }
        }
    }

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk, CanSelectOk);

    public override async Task OnAppeared(ProjectFolderPickerMessage message)
    {
        // A reshow keeps the tree, selection and storage already built, so nothing is reloaded.
        if (message.IsReshow)
        {
            return;
        }

        // The active project is switched only when no storage is held yet or the held one belongs
        // to a different project.
        if (_projectStorage == null || _projectStorage.StorageInfo != Message.ProjectToEdit)
        {
            await _projectManager.SetActiveProject(message.ProjectToEdit);
        }

        _projectStorage = _projectManager.ActiveStorage;

        if (_projectStorage != null)
        {
            // The ! lifts to bool?, so a missing user gives null and ?? true treats it as
            // restricted; the background refresh may later overwrite this value.
            _accessRestricted = !_projectStorage.CurrentUser?.HasPermission(Permissions.All) ?? true;
            UpdateCurrentAccess(_projectStorage).SafeFireAndForget(Logger);
        }

        // An existing project's own path wins over the path supplied by the caller.
        _originalPath = message.ProjectToEdit?.FolderPath ?? message.CurrentFolderPath;
        await LoadFolders(_originalPath);
    }

    private async Task LoadFolders(string currentFolderPath)
    {
        var items = await _projectRegistry.GetAvailableProjectsStorageInfo(true, false);
        // Sorting makes siblings appear in sorted order, because CreateFolderStructure appends
        // each child the first time it meets it.
        var folders = items.Select(x => x.FolderPath).OrderBy(x => x).ToList();

        var homeFolder = CreateFolderStructure(folders);

        await App.InvokeOnUIAsync(() =>
        {
            //open any toggles for folders that exist
            if (!string.IsNullOrWhiteSpace(currentFolderPath))
            {
                var folder = homeFolder;
                while (folder != null && folder.FormattedPath != currentFolderPath)
                {
                    // Descends by whole-segment prefix match, so a child is followed only when its
                    // path is the target or an ancestor of it; the loop ends when no child matches
                    // (folder becomes null) or the exact path is reached.
                    folder = folder.Children.FirstOrDefault(x => currentFolderPath == x.FormattedPath
                        || currentFolderPath.StartsWith(x.FormattedPath.TrimEnd('/') + "/", StringComparison.Ordinal));
                    if (folder != null)
                        folder.IsToggled = true;
                }

                // The walk stops early when the target is not in the tree. Then only its ancestors
                // stay expanded, and the selection falls back to the root below.
                if (folder?.FormattedPath == currentFolderPath)
                {
                    folder.IsSelected = true;
                    _selectedItem = folder;
                }
            }

            if (_selectedItem == null)
            {
                homeFolder.IsSelected = true;
                _selectedItem = homeFolder;
            }

            homeFolder.IsToggled = true;
            // HomeFolder is assigned last, so its setter sees a finished tree with toggles and
            // selection already set.
            HomeFolder = homeFolder;
        });
    }

    private ProjectFolder CreateFolderStructure(IEnumerable<string> items)
    {
        // The root's Path holds only the home name; every descendant's Path starts with it.
        var folder = new ProjectFolder(this, DatabaseMenuFolder.HomeFolderName, []);
        folder.Path.Add(DatabaseMenuFolder.HomeFolderName);

        foreach (var item in items)
        {
            var itemFolder = folder;
            // Invalid paths become empty and yield no segments, so nothing is added for them
            // beyond the root.
            var path = FolderPathUtilities.IsPathValid(item) ? item : "";
            // Blank segments are dropped, so '/A/B/' and 'A//B' both give A then B. Each segment
            // reuses a same-named child or creates a collapsed one whose Path is its parent's plus
            // its own name, e.g. Home, A, B.
            var splitPath = path?.Split("/").Where(x => !string.IsNullOrWhiteSpace(x)) ?? [];
            foreach (var folderName in splitPath)
            {
                var child = itemFolder.Children.Where(x => x.FolderName == folderName).FirstOrDefault();
                if (child == null)
                {
                    child = new ProjectFolder(this, folderName, []);
                    child.IsToggled = false;
                    itemFolder.Children.Add(child);
                    child.Path.AddRange(itemFolder.Path);
                    child.Path.Add(folderName);
                }

                itemFolder = child;
            }
        }

        return folder;
    }

    private async Task Close()
    {
        // Closing hides the dialog without setting UpdatedFolderPath.
        await Message.Hide();
    }

    private bool CanSelectOk() => _selectedItem != null;

    private async Task SelectOk()
    {
        var project = Message.ProjectToEdit;
        var selected = _selectedItem.FormattedPath;
        if (selected != _originalPath)
        {
            if (project != null)
            {
                // The error is shown and the dialog stays open, so the user can pick again or
                // close.
                if (_accessRestricted)
                {
                    await UserNotification.ShowError(
                        StringResources.ProjectFolderPicker_AccessDenied,
                        StringResources.ProjectFolderPicker_AdminRequired);
                    return;
                }

                //actually update the folder path
                try
                {
                    // Only a real change of the stored path is written. The record is copied with
                    // the new path and saved, and UpdatedFolderPath is set only after the save
                    // succeeds.
                    if (selected != project.FolderPath)
                    {
                        project = project with { FolderPath = _selectedItem.FormattedPath };
                        await _projectRegistry.AddOrReplaceStorageInfo(project, true).ConfigureAwait(false);
                        Message.UpdatedFolderPath = _selectedItem.FormattedPath;
                    }
                }
                catch (HttpRequestException e)
                {
                    Logger.LogError(e, "Failed to update project details");
                    await ToastNotification.ShowError(
                        StringResources.ProjectFolderPicker_FailedToEditEnsureConnection);
                    return;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Failed to update project details");
                    await ToastNotification.ShowError(
                        string.Format(StringResources.ProjectFolderPicker_FailedToEditProject, e.Message));
                    return;
                }
            }
            else
            {
                // With no project, the choice is only handed back through the message.
                Message.UpdatedFolderPath = _selectedItem.FormattedPath;
            }
        }

        await Message.Hide();
    }

    public async Task<bool> ShouldAddFolder(string formattedPath)
    {
        //if the path added is not part of the same tree as the deepest folder added
        //  the user will need to be warned about the folders being deleted
        if (_addedFolderPaths.Any())
        {
            // The longest path counts as the deepest; e.g. added '/A/', '/A/B/' and '/A/B/C/' put
            // '/A/B/C/' first.
            var folders = _addedFolderPaths.OrderByDescending(path => path.Length).ToList();
            var deepestFolder = folders.First();
            if (deepestFolder != formattedPath)
            {
                var shouldContinue = true;
                // '/A/B/C/' is shown as 'A>B>C' in the warning text.
                var shortenedFolderPath = folders.First().Trim('/').Replace("/", ">");
                var folderDeletionMessage = string.Format(StringResources.ProjectFolderPicker_FolderDeletionMessage, shortenedFolderPath);
                var cancelResult = await BlockingUserNotification.ShowWarning(
                    folderDeletionMessage,
                    StringResources.ProjectFolderPicker_FolderDeletionNotice,
                    NotificationAction.NoOp(StringResources.Yes),
                    NotificationAction.ForAction(() => shouldContinue = false, StringResources.Cancel));

                // The result is awaited so shouldContinue is read only after the user chose Yes,
                // which leaves it true, or Cancel.
                await cancelResult;

                if (shouldContinue)
                {
                    var pathsToRemove = folders.ToList();
                    // Removes folders from the deepest up until the new path is reached. Adding at
                    // '/A/B/' with the list above removes only '/A/B/C/'; a path not in the list
                    // removes every added folder.
                    foreach (var path in pathsToRemove)
                    {
                        if (path == formattedPath)
                        {
                            break;
                        }

                        var parent = GetParentFolderOfFolderWithPath(path);
                        var childToRemove = parent?.Children.FirstOrDefault(x => x.FormattedPath == path);
                        if (childToRemove != null)
                        {
                            parent.Children.Remove(childToRemove);
                        }

                        _addedFolderPaths.Remove(path);
                    }
                }
                else
                {
                    // Cancel tells the caller not to add the folder and leaves the tree unchanged.
                    return false;
                }
            }
        }

        return true;
    }

    public void OnFolderAdded(string path)
    {
        _addedFolderPaths.Add(path);
    }

    public void OnSelectionChanged(ProjectFolder selected)
    {
        // The same node reported again is ignored so it is not deselected below.
        if (ReferenceEquals(selected, _selectedItem))
        {
            return;
        }

        if (_selectedItem != null)
        {
            _selectedItem.IsSelected = false;
        }

        // A node that reports itself unselected leaves no selection, which makes CanSelectOk
        // false.
        if (selected.IsSelected)
        {
            _selectedItem = selected;
        }
        else
        {
            _selectedItem = null;
        }

        // Re-evaluates CanSelectOk so the OK command's enabled state follows _selectedItem.
        SelectOkCommand.InvalidateCanExecute();
    }

    private async Task UpdateCurrentAccess(IProjectStorage storage)
    {
        try
        {
            Logger.LogDebug("Synchronizing user table to make sure user permissions are up to date");
            // Sync errors are only logged; the permission check below still runs with whatever
            // CurrentUser the storage holds.
            await storage.SyncUserTable(CancellationToken.None);
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, "Failed to update user table");
        }

        // A non-null result from the check counts as restricted; any notice is shown as a banner.
        _accessRestricted = await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(storage.CurrentUser, Permissions.All, StringResources.ProjectFolderPicker_NoModifyPermission, NotificationType.Banner) != null;
    }

    private ProjectFolder? GetParentFolderOfFolderWithPath(string targetFolderPath)
    {
        //start at home folder
        var candidateParent = HomeFolder;
        while (candidateParent != null)
        {
            //path will never match until the targetFolderPath since that is the destination, so
            //  use the candidateParent to find the child with the path, then if the path
            //  of the child matches the destination folder, the current candidate is 
            //  the parent and the algorithm is done
            var actual = candidateParent.Children.FirstOrDefault(x => targetFolderPath.StartsWith(x.FormattedPath, StringComparison.Ordinal));
            // Each level takes the first child whose path is a prefix of the target. An exact
            // match means the current node is the parent; no match ends with null. For target
            // '/A/B/', the root finds '/A/', which is not exact, and then '/A/' finds '/A/B/' and
            // is returned.
            if (actual?.FormattedPath == targetFolderPath)
            {
                return candidateParent;
            }

            candidateParent = actual;
        }

        return null;
    }
}
