using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using Galsanex.Storage.Data;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using Galsanex.Properties;
using System.Collections.Immutable;
using System.Security.AccessControl;
using DorneBex.Licensing;

namespace Galsanex.ViewModel;

/// <summary>
/// Menu entry for one project folder, holding child folders, projects and a rename, move and delete
/// context menu.
/// </summary>
public class DatabaseMenuFolder : MenuItem
{
    /// <summary>
    /// Represents the folder id of the root folder
    /// </summary>
    public const string HomeFolderId = "42";

    /// <summary>
    /// The formatted path of the root folder (see <see cref="GetPathFromFolderDescriptors"/>)
    /// </summary>
    public const string HomeFolderPath = "/";
    public static string HomeFolderName => StringResources.ProjectFolder_Home;

    private ObservableCollection<MenuItem>? _contextMenuItems;
    private IDatabaseMenuFolderHost _host;

    public DatabaseMenuFolder(
        IDatabaseMenuFolderHost host,
        string text,
        IEnumerable<DatabaseMenuFolder>? folders = null,
        IEnumerable<DatabaseMenuItem>? projects = null
        ) : base(host.NavigateToFolder, text)
    {
        _host = host;
        Folders = folders?.ToList() ?? [];
        foreach (var folder in Folders)
        {
            // Children get their parent here, which GetParentFolderWithPath relies on to walk
            // upward.
            folder.Parent = this;
        }
        Projects = projects?.ToList() ?? [];
        LoadContextMenu();
    }

    public AsyncRelayCommand? OtherActionsCommand { get; set; }
     
    public ObservableCollection<MenuItem>? ContextMenuItems
    {
        get => _contextMenuItems;
        set => SetProperty(ref _contextMenuItems, value);
    }

    public DatabaseMenuFolder? Parent { get; set; }
    public IReadOnlyList<DatabaseMenuFolder> Folders { get; }
    public IReadOnlyList<DatabaseMenuItem> Projects { get; }
    public IReadOnlyList<MenuItem> FoldersAndProjects => Folders.Select(x => (MenuItem)x).Concat(Projects).ToList();

    /// <summary>
    /// Represents the folders moving through the hierarchy of navigation from root down
    /// </summary>
    public List<FolderDescriptor> Path { get; set; }

    /// <summary>
    /// Returns a formatted string that represents the hierarchy of folders navigating from root
    /// </summary>
    public string FormattedPath => GetPathFromFolderDescriptors(Path);

    public static string GetPathFromFolderDescriptors(List<FolderDescriptor>? folders)
    {
        // The first descriptor is the root, so a path of zero or one entries formats as "/"; Home,
        // A, B gives "/A/B/".
        if (!(folders?.Count > 1))
            return "/";

        return "/" + string.Join("/", folders!.Select(x => x.Name).Skip(1)) + "/";
    }

    /// <summary>
    /// Descends one level at a time into the first child whose formatted path is a prefix of the
    /// target, and returns null when no child matches.
    /// </summary>
    public DatabaseMenuFolder? GetChildFolderWithPath(string targetFolderPath)
    {
        var targetFolder = this;
        while(targetFolder != null && targetFolder.FormattedPath != targetFolderPath)
        {
            // StartsWith is a prefix test, so only a child whose path begins the target is
            // followed.
            targetFolder = targetFolder.Folders.FirstOrDefault(x => targetFolderPath.StartsWith(x.FormattedPath, StringComparison.Ordinal));
        }

        if (targetFolder?.FormattedPath == targetFolderPath)
            return targetFolder;

        return null;
    }

    public DatabaseMenuFolder? GetParentFolderWithPath(string targetFolderId)
    {
        DatabaseMenuFolder? targetFolder = this;
        while (targetFolder != null)
        {
            // Path must hold at least one descriptor on this folder and every ancestor, or Last
            // throws.
            if (targetFolder.Path.Last().Id == targetFolderId)
                return targetFolder;
            targetFolder = targetFolder.Parent;
        }

        return null;
    }

    /// <summary>
    /// Each item captures this folder so the host acts on the folder whose menu was opened.
    /// </summary>
    private void LoadContextMenu()
    {
        var renameFolder = new MenuItem(async _ => await _host.RenameFolder(this), StringResources.Rename, AppIcon.Edit);
        var moveFolder = new MenuItem(async _ => await _host.MoveFolder(this), StringResources.ProjectFolder_Move, AppIcon.Move);
        var deleteFolder = new MenuItem(async _ => await _host.DeleteFolder(this), StringResources.Delete, AppIcon.Delete);

        ContextMenuItems = [renameFolder, moveFolder, deleteFolder];
    }
}

public record FolderDescriptor(string Id, string Name);
