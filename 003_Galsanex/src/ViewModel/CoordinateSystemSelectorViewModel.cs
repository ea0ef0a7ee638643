/*
 * Builds and tracks the list of coordinate systems a user can pick from: WGS-84 first, then the
 * requested system, up to three recent geographic systems from the local cache, and finally a
 * search entry. Picking the search entry starts a search message; when that closes, a chosen
 * geographic or projected system rebuilds the list on the UI thread. The last real selection is
 * then put back, so the search entry does not stay selected. UserModified records selection
 * changes, and rebuilding the list saves and restores it so that its own assignments are not
 * counted.
 */
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel;

public partial class CoordinateSystemSelectorViewModel : ViewModelBase
{
    private readonly ISpatialReferenceDirectory spatialDirectory;
    private readonly IApplication app;
    /// <summary>
    /// Holds the outgoing selection when its Srid is positive, so the search flow can restore it.
    /// </summary>
    private CoordinateSystemItem? _lastCoordinateSystemSelected;

    public CoordinateSystemSelectorViewModel(ISpatialReferenceDirectory spatialDirectory, IApplication app,
        ILogger logger)
        : base(logger)
    {
        this.spatialDirectory = spatialDirectory;
        this.app = app;
        IsVisible = true;
    }

    [ObservableProperty]
    public partial IEnumerable<CoordinateSystemItem>? CoordinateSystemOptions { get; private set; }

    /// <summary>
    /// Set on every real selection change; InitializeCoordinateSystems restores the value it had
    /// before the rebuild.
    /// </summary>
    internal bool UserModified { get; private set; }

    public CoordinateSystemItem? SelectedCoordinateSystemOption
    {
        get;
        set
        {
            // A null field makes this comparison false, so null and non-positive SRIDs are never
            // remembered.
            if (field?.Srid > 0)
            {
                // Remember this selection, so it can be restored.
                _lastCoordinateSystemSelected = field;
            }

            CoordinateSystemItem? oldValue = field;
            // SetProperty returns false when the value is unchanged, so a repeated assignment
            // leaves the flags alone and does not reopen the search.
            if (SetProperty(ref field, value))
            {
                if (oldValue is not null)
                {
                    oldValue.IsSelected = false;
                }

                if (value is SearchCoordinateSystemsItem)
                {
                    // The search entry itself is never marked IsSelected; the command task is
                    // handed to SafeFireAndForget with the logger, because a setter cannot await
                    // it.
                    ShowSearchCoordinateSystemCommand.ExecuteAsync(null).SafeFireAndForget(Logger);
                }
                else if (value is not null)
                {
                    value.IsSelected = true;
                }

                UserModified = true;
            }
        }
    }

    [ObservableProperty]
    public partial bool IsVisible { get; set; }

    [RelayCommand]
    public async Task ShowSearchCoordinateSystem()
    {
        SpatialReferenceSearchMessage message = new SpatialReferenceSearchMessage();
        // Runs after the search is hidden. A chosen system that is neither projected nor
        // geographic only shows a warning. Otherwise a returned SRID rebuilds the list with the
        // new item selected.
        message.AfterHidden(async m =>
        {
            if (m.SelectedSystem is not null)
            {
                if (m.SelectedSystem is not ProjNet.CoordinateSystems.ProjectedCoordinateSystem and not ProjNet.CoordinateSystems.GeographicCoordinateSystem)
                {
                    await ToastNotification.ShowWarning(StringResources.SpatialRef_MustBeGeographicOrProjected);
                    return;
                }
            }

            if (m.SelectedSrid.HasValue)
            {
                CoordinateSystemItem selected = new CoordinateSystemItem(m.SelectedSrid.Value, m.SelectedSridName,
                    AppIcon.CoordinateSystem);

                await app.InvokeOnUIAsync(() =>
                    InitializeCoordinateSystems((int)m.SelectedSrid.Value, selected));
            }
        });
        try
        {
            await message.Show();
        }
        finally
        {
            // Runs after the lookup has closed, or failed to open (the shell opens no screen over
            // the new-project popup), so the search entry never stays selected.
            SelectedCoordinateSystemOption = _lastCoordinateSystemSelected;
        }
    }

    public async Task InitializeCoordinateSystems(int? selectedSrid,
        CoordinateSystemItem? selected = null)
    {
        // Saved so that the selection assignments below do not leave UserModified set after a
        // purely programmatic rebuild.
        bool wasUserModified = UserModified;

        // Up to ten recents are read, but the loop below adds at most three geographic ones.
        IRecentSridInfo[] recent = (await spatialDirectory.LocalCache.GetRecent(10)).ToArray();

        CoordinateSystemItem wgs84 = new CoordinateSystemItem(SpatialReferenceDirectory.Wgs84Srid, StringResources.SpatialRef_GlobalWgs84,
            AppIcon.CoordinateSystem);

        List<CoordinateSystemItem>? coordinateSystemOptions = new List<CoordinateSystemItem>(1) { wgs84 };

        if (selected != null)
        {
            // A WGS-84 item is swapped for the list's own wgs84 instance, so the selection always
            // refers to an item that is in the list.
            if (selected.Srid != SpatialReferenceDirectory.Wgs84Srid)
            {
                selected = AddOption(coordinateSystemOptions, selected);
            }
            else
            {
                selected = wgs84;
            }

            selected.IsSelected = true;
        }

        // Example: selectedSrid 32633 is not in the list, so it is looked up and appended using
        // the looked-up name, which is null if the lookup returns null. A null selectedSrid sets
        // no selection here.
        if (selectedSrid == SpatialReferenceDirectory.Wgs84Srid)
        {
            // WGS-84 is already selected.
            wgs84.IsSelected = true;
            SelectedCoordinateSystemOption = wgs84;
        }
        else if (selectedSrid.HasValue)
        {
            CoordinateSystemItem? currentOption = coordinateSystemOptions.FirstOrDefault(s => s.Srid == selectedSrid!.Value);
            if (currentOption == null)
            {
                ProjNet.CoordinateSystems.CoordinateSystem? sr = await spatialDirectory.LookupCoordinateSystem(selectedSrid!.Value);
                currentOption = AddOption(coordinateSystemOptions,
                    new CoordinateSystemItem(selectedSrid.Value, sr?.Name, AppIcon.CoordinateSystem));
            }

            currentOption.IsSelected = true;
            SelectedCoordinateSystemOption = currentOption;
        }

        // Add the remaining recently used opptions.
        int recentsAdded = 0;
        foreach (IRecentSridInfo item in recent)
        {
            // Duplicates are skipped by SRID. Example: recents [projected P, geographic A, B, C,
            // D] add A, B and C; P does not count toward the three.
            if (!coordinateSystemOptions.Any(s => s.Srid == item.Srid))
            {
                ProjNet.CoordinateSystems.CoordinateSystem? loadItem = await spatialDirectory.LookupCoordinateSystem((int)item.Srid);
                if (loadItem is ProjNet.CoordinateSystems.GeographicCoordinateSystem)
                {
                    coordinateSystemOptions.Add(new CoordinateSystemItem(item.Srid, item.Name, AppIcon.CoordinateSystem));

                    if (++recentsAdded >= 3)
                    {
                        // Enough recents added.
                        break;
                    }
                }
            }
        }

        coordinateSystemOptions.Add(new SearchCoordinateSystemsItem());

        // Assigned only once complete, so the view never sees a half-built list.
        CoordinateSystemOptions = coordinateSystemOptions;

        // Applied after the new options are in place, and as the last assignment it wins over the
        // selectedSrid choice above.
        if (selected is not null)
        {
            SelectedCoordinateSystemOption = selected;
        }

        UserModified = wasUserModified;
    }

    /// <summary>
    /// Returns the existing instance when the SRID is already present, so no SRID appears twice and
    /// callers select the instance that is in the list.
    /// </summary>
    private static CoordinateSystemItem AddOption(List<CoordinateSystemItem> options, CoordinateSystemItem item)
    {
        CoordinateSystemItem? existing = options.FirstOrDefault(s => s.Srid == item.Srid);
        if (existing is not null)
        {
            return existing;
        }

        options.Add(item);
        return item;
    }

    public async Task SelectCoordinateSystem(int srid)
    {
        // The looked-up name labels the item that the rebuild then selects.
        CoordinateSystemItem current = new CoordinateSystemItem(srid,
            (await spatialDirectory.LookupCoordinateSystem(srid))!.Name,
            AppIcon.CoordinateSystem);

        await InitializeCoordinateSystems(srid, current);
    }
}
