/*
 * Exposes a project's stored name, color, icon, location point and user-defined metadata rows for
 * a read-only tab. When the tab is shown with no rows yet, OnShow runs LoadRows on a background
 * task, which parses the location into _position and builds rows sorted by key, then raises change
 * notifications for the position properties. EditPosition opens a dialog with the current latitude
 * and longitude and, if saved, re-reads the location from storage. Any change to _position must be
 * followed by NotifyPositionChanged so bindings and the command's enabled state refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using GARRINIX.Geometry;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Utils;

namespace Galsanex.ViewModel.Workspaces;

/// <summary>
/// Read-only view of the current project's details.
/// </summary>
public class WorkspaceProjectDetailsViewModel : WorkspaceTabViewModel
{
    /// <summary>
    /// Task of the load in progress, null before the first load and after it completes; together
    /// with IsBusy it lets a second OnShow wait instead of starting a parallel load.
    /// </summary>
    private Task _lazyLoadTask;

    private IReadOnlyList<ProjectDetailRowViewModel> _rows;
    private Point2D _position;

    private AsyncRelayCommand _editPositionCommand;

    public WorkspaceProjectDetailsViewModel(IWorkspaceHost host)
        : base(WorkspaceType.ProjectDetails, host, GetToolbarOptions(host, WorkspaceType.ProjectDetails))
    {
        ShowAddButton = false;
    }

    public IReadOnlyList<ProjectDetailRowViewModel> Rows
    {
        get => _rows;
        private set => SetProperty(ref _rows, value);
    }

    public string ProjectName => Host?.Storage?.StorageInfo?.Name;

    public string ProjectColor => Host?.Storage?.StorageInfo?.Color;

    public AppIcon ProjectIcon => (AppIcon)(Host?.Storage?.StorageInfo?.Icon ?? (int)AppIcon.Project);

    public bool HasPosition => _position != null;

    /// <summary>
    /// Project position: point Y is latitude, X is longitude.
    /// Null when unset or unusable.
    /// </summary>
    public Point2D PositionPoint => _position;

    /// <summary>
    /// Requires the UpdateProject permission, so a missing storage or user gives false; a null
    /// read-only flag does not block editing, since only an explicit true does.
    /// </summary>
    public bool CanEditPosition => (Host?.Storage?.CurrentUser?.HasPermission(Permissions.UpdateProject) ?? false) &&
        (Host?.Storage?.StorageInfo?.IsReadonly != true);

    public AsyncRelayCommand EditPositionCommand =>
        _editPositionCommand ??= new AsyncRelayCommand(EditPosition, () => CanEditPosition);

    protected override async Task OnShow(bool isReshow)
    {
        // Rows stays null until a load finishes, so reshowing an already loaded tab does nothing
        // and rows are never refreshed on reshow.
        if (Rows == null)
        {
            // Wait for a load that is already running before starting a new one
            if (_lazyLoadTask != null && IsBusy)
            {
                Logger.LogWarning("Project details tab is already loading...");
                await _lazyLoadTask;
                // If the earlier load produced rows, stop; otherwise fall through and load again.
                if (Rows != null)
                    return;
            }

            IsBusy = true;
            _lazyLoadTask = Task.Run(LoadRows);
            await _lazyLoadTask;
            _lazyLoadTask = null;
            IsBusy = false;
            // LoadRows assigns _position without notifying, so position bindings are refreshed
            // here once the load is done.
            NotifyPositionChanged();
        }
    }

    private void LoadRows()
    {
        _position = ParsePosition(Host?.Storage?.StorageInfo?.Location);

        string metadata = Host?.Storage?.StorageInfo?.MetaData;

        // Absent or unparseable metadata yields an empty list rather than null, so later shows do
        // not try to load again.
        if (!ProjectDetailsMetaData.TryParse(metadata, out ProjectDetailsMetaData details) || details == null)
        {
            Rows = Array.Empty<ProjectDetailRowViewModel>();
            return;
        }

        // Ordinal case-insensitive sort: keys "alpha", "Beta", "gamma" keep that order regardless
        // of letter case.
        Rows = details.UserDefinedMetadata
            .OrderBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
            .Select(i => new ProjectDetailRowViewModel(i))
            .ToList();
    }

    private async Task EditPosition()
    {
        LocalStorageInfo details = Host?.Storage?.StorageInfo;
        if (details == null) return;

        // Y is passed as latitude and X as longitude; both are null when no position is set.
        EditProjectPositionMessage message = new(details, _position?.Y, _position?.X);
        await message.ShowDialog(null);

        if (message.Saved)
        {
            // After a save the position is re-parsed from the storage info; a cancelled dialog
            // leaves _position unchanged.
            _position = ParsePosition(Host?.Storage?.StorageInfo?.Location);
            NotifyPositionChanged();
        }
    }

    /// <summary>
    /// Interprets the project location as a point. Returns null for an unset
    /// or non-point location rather than guessing a position.
    /// </summary>
    private Point2D ParsePosition(string locationGeoJson)
    {
        Point2D position = PositionUtils.ParseProjectLocationPoint(locationGeoJson);

        // An empty location is a normal unset state and returns null silently; only text that
        // fails to parse as a point is logged.
        if (position == null && !string.IsNullOrWhiteSpace(locationGeoJson))
            Logger.LogWarning("Project location is not a usable point geometry; ignoring it");

        return position;
    }

    private void NotifyPositionChanged()
    {
        OnPropertyChanged(nameof(HasPosition));
        OnPropertyChanged(nameof(PositionPoint));
        OnPropertyChanged("PositionDisplay");
        OnPropertyChanged(nameof(CanEditPosition));
        // The command's enabled state depends on CanEditPosition, so it is re-queried here.
        EditPositionCommand.InvalidateCanExecute();
    }

    public override bool CanNavigateBack() => false;

    public override Task OnNavigateBack(BackNavigationArgs args) => Task.CompletedTask;
}

/// <summary>
/// A single read-only row in the project details table: a label paired with
/// the project's metadata value.
/// </summary>
public sealed class ProjectDetailRowViewModel
{
    public ProjectDetailRowViewModel(ProjectDetailItem item)
    {
        Item = item;
        // Falls back to a prettified form of the key when the item has no display name.
        Label = item.DisplayName ?? ProjectDetailsMetaData.PrettifyKey(item.Key);
    }

    public ProjectDetailItem Item { get; }

    public string Label { get; }

    public string Value => Item.Value;
}
