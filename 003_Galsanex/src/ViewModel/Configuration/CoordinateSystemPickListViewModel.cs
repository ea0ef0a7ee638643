using Humanizer;
using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.ViewModel.Configuration;
using PickListItem = GARRINIX.Devices.Configurations.PickListItem;

/// <summary>
/// View model for coordinate system pick list. This will manage a pick list parameter with the following behaviors:
/// <list type="bullet">
///   <item><description>The pick list items will be initialized to a special item (<see cref="PickListItem.Other"/>)
///     which will indicate that the pick list should start search view when the user selects this item</description></item>
///   <item><description>The starting pick list items will consist of two recently used items - the special item, as
///     well as items from any recently used spatial references</description></item>
///   <item><description>As custom spatial references are used from the search view, they will be added to the pick
///     list and persisted in the app settings for a configurable number of days</description></item>
///   <item><description>The special item which launches the search will be added to the end of the pick list at all
///     times</description></item>
///   <item><description>The settings value is determined by the selected pick list item; include the ability to set the
///     Application Settings from this pick list view model</description></item>
///   <item><description>Either display of kind of coordinate value can be selected</description></item>
/// </list>
/// </summary>
public class CoordinateSystemPickListViewModel : PickListParameterViewModel
{
    /// <summary>
    /// The app settings
    /// </summary>
    public IAppSettings AppSettings { get; }

    /// <summary>
    /// Cache to easily get information about a requested coordinate system
    /// </summary>
    public ICoordinateSystemsCache CoordinateSystemsCache { get; }

    private bool _geographicOnly;

    /// <summary>
    /// When true, only geographic coordinate systems can be displayed. Setting this re-filters the pick list and
    /// falls back to WGS 84 if the selected coordinate system becomes invalid.
    /// </summary>
    public bool GeographicOnly
    {
        get => _geographicOnly;
        set
        {
            if (_geographicOnly == value)
            {
                return;
            }

            _geographicOnly = value;
            ApplyGeographicOnly();
        }
    }

    /// <summary>
    /// Filters (or restores) the pick list entries based on <see cref="GeographicOnly"/>.
    /// </summary>
    private void ApplyGeographicOnly()
    {
        var items = AvailableItems.ToList();

        if (_geographicOnly)
        {
            // Projected entries go only once their lookup has set IsGeographic to false; entries
            // never resolved keep a null IsGeographic and stay listed.
            items.RemoveAll(i => i is CoordinateSystemPickListItem { Type: CoordinateSystemType.Utm } or CoordinateSystemPickListItem { IsGeographic: false });
            Parameter.SetAvailableItems(items);

            // Only a UTM selection is replaced here; a non-geographic Srid selection is left for
            // EnsureGeographicSelection, which needs an async lookup to decide.
            if (SelectedItem is CoordinateSystemPickListItem { Type: CoordinateSystemType.Utm })
            {
                SelectGeographicFallback();
            }
        }
        else
        {
            // Restore the WGS 84 UTM synthetic default when removing the filter and no such item is in the pick list
            var hasAutomatic = items.OfType<CoordinateSystemPickListItem>()
                .All(i => i.Type != CoordinateSystemType.Utm);

            // True when no UTM item remains, which is the case after the geographic filter removed
            // it, so the synthetic WGS 84 UTM item is put back.
            if (hasAutomatic)
            {
                // Putting it just before Other keeps the search option last; when Other is absent
                // the item goes at the end.
                var uinsertIndex = items.FindIndex(i => Equals(i, CoordinateSystemPickListItem.Other));
                items.Insert(uinsertIndex < 0 ? items.Count : uinsertIndex, CoordinateSystemPickListItem.Wgs84Utm);
                Parameter.SetAvailableItems(items);
            }
        }
    }

    /// <summary>
    /// When geographic filtering is active, ensures the selected coordinate system is geographic by looking up the
    /// selection via the coordinate systems cache and falling back to WGS 84 if it resolves to a non-geographic
    /// source. Called after the selected item can be changed indirectly.
    /// </summary>
    internal async Task EnsureGeographicSelection()
    {
        var selected = SelectedItem;
        if (!_geographicOnly || selected == null)
        {
            return;
        }

        if (selected.Type == CoordinateSystemType.Utm)
        {
            // Projection choice not resolvable for geographic output; use a geographic coordinate system
            SelectGeographicFallback();
            return;
        }

        // An item without a positive SRID cannot be resolved through the cache, so the selection
        // is kept as it is.
        if (selected.Srid <= 0)
        {
            return;
        }

        // The selection and filter can change while this awaits, so both are checked again
        // afterwards.
        var cs = await CoordinateSystemsCache.Lookup(selected.Srid, markAsRecent: false);

        // Bail if the geographic filter was turned off, or the user changed selection, while awaiting the lookup
        if (!_geographicOnly || !Equals(SelectedItem, selected))
        {
            return;
        }

        // A failed lookup (null) also ends up in the fallback below, since only a resolved
        // geographic system keeps the selection.
        if (cs is ProjNet.CoordinateSystems.GeographicCoordinateSystem)
        {
            return;
        }

        SelectGeographicFallback();
    }

    /// <summary>
    /// Selects the WGS 84 pick list item (EPSG:4326), inserting it if it is not already in the pick list.
    /// </summary>
    private void SelectGeographicFallback()
    {
        var wgs84 = AvailableItems.OfType<CoordinateSystemPickListItem>().FirstOrDefault(i => i.Srid == SpatialReferenceDirectory.Wgs84Srid);

        // WGS 84 may have been removed by the filter or never listed, so it is built and inserted
        // before it is selected.
        if (wgs84 == null)
        {
            wgs84 = ToSridListItem(SpatialReferenceDirectory.Wgs84Srid, "WGS84");
            InsertCurrentCoordinateSystem(wgs84);
            // InsertCurrentCoordinateSystem only changes AvailableItems; pushing the list to
            // Parameter keeps both in step.
            Parameter.SetAvailableItems(AvailableItems.ToList());
        }

        SelectedItem = wgs84;
    }

    /// <summary>
    /// Applies an export-time default selection to the pick list without touching application settings.
    /// The synthetic default (the one that carries the "* (Default)" suffix) is replaced with the project-derived
    /// pick — or, when <paramref name="geographicOnly"/> is true, with a WGS 84 synthetic. User-persisted "Other"
    /// entries sit untouched.
    /// </summary>
    public void ApplyExportDefault(int? projectSrid, string projectName, bool geographicOnly)
    {
        // Both Default-type items and items carrying either suffix are dropped, so repeated calls
        // replace the synthetic rather than stacking new ones.
        var items = AvailableItems.Where(i => !IsSynthesizedDefault(i)).ToList();

        CoordinateSystemPickListItem synthetic;
        int dedupeSrid;

        // geographicOnly takes priority over a project SRID; the project is ignored and WGS 84 is
        // offered.
        if (geographicOnly)
        {
            var label = "WGS84 " + StringResources.FormatDefaultSuffix;
            synthetic = new CoordinateSystemPickListItem(new CoordinateSystemItem(SpatialReferenceDirectory.Wgs84Srid, label), CoordinateSystemType.Srid);
            dedupeSrid = SpatialReferenceDirectory.Wgs84Srid;
        }
        else if (projectSrid is > 0)
        {
            // With no project name the label is only the suffix, which still lets
            // IsSynthesizedDefault recognise it on a later call.
            var projName = projectName;
            var label = string.IsNullOrWhiteSpace(projName)
                ? StringResources.MatchesProjectSuffix
                : projName + " " + StringResources.MatchesProjectSuffix;

            synthetic = new CoordinateSystemPickListItem(new CoordinateSystemItem(projectSrid.Value, label), CoordinateSystemType.Srid);
            dedupeSrid = projectSrid.Value;
        }
        else
        {
            synthetic = CoordinateSystemPickListItem.Auto;
            // Zero removes persisted Srid entries with SRID 0, so no entry can share the Auto
            // slot.
            dedupeSrid = 0;
        }

        // Remove any other Srid entry with the same Srid so we don't stack a redundant "Other" behind the synthetic
        items.RemoveAll(i => i is CoordinateSystemPickListItem { Type: not CoordinateSystemType.Default } si && si.Srid == dedupeSrid);

        // The synthetic always takes the first slot.
        items.Insert(0, synthetic);

        // Move "Other" to the end so it doesn't sit amid persisted entries
        items.RemoveAll(i => Equals(i, CoordinateSystemPickListItem.Other));
        items.Add(CoordinateSystemPickListItem.Other);

        // The list must reach Parameter before selection, so the new synthetic is a valid item
        // when SelectedItem is set.
        Parameter.SetAvailableItems(items);

        // Track as the synthetic so picking Search doesn't briefly settle on the previous persisted entry
        _lastSelectedItem = synthetic;

        SelectedItem = synthetic;
        // updateOriginal makes this selection the new baseline, so the export default is not seen
        // as a pending user edit.
        CommitChanges(updateOriginal: true);
    }

    /// <summary>
    /// An item counts as synthetic by its Default type or by a name ending in one of the two
    /// suffixes; the name test is ordinal and case-sensitive.
    /// </summary>
    private static bool IsSynthesizedDefault(object item)
    {
        if (item is not CoordinateSystemPickListItem csi)
        {
            return false;
        }

        if (csi.Type == CoordinateSystemType.Default)
        {
            return true;
        }

        var name = csi.Name;
        return name != null
            && (name.EndsWith(StringResources.FormatDefaultSuffix, StringComparison.Ordinal)
                || name.EndsWith(StringResources.MatchesProjectSuffix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Starts at Auto so cancelling the first search has a selection to return to.
    /// </summary>
    private CoordinateSystemPickListItem _lastSelectedItem = CoordinateSystemPickListItem.Auto;

    public CoordinateSystemPickListViewModel(IAppSettings appSettings, ICoordinateSystemsCache coordinateSystemsCache, ILogger logger)
        : base(CreatePickListConfiguration())
    {
        AppSettings = appSettings;
        CoordinateSystemsCache = coordinateSystemsCache;
        Logger = logger;
        // Loading needs AppSettings, the cache and Logger, so it runs only after they are
        // assigned.
        LoadFromSettings();
    }

    /// <summary>
    /// Loads the display SRID, if present, and sets as selected
    /// </summary>
    private void LoadFromSettings()
    {
        if (!AppSettings.CoordinateSystemSettings.DisplaySrid.HasValue)
        {
            return;
        }

        var srid = AppSettings.CoordinateSystemSettings.DisplaySrid.Value;

        // Items are matched by SRID only, so a stored SRID already in the list reuses that item
        // and its name.
        var selected = AvailableItems.OfType<CoordinateSystemPickListItem>().FirstOrDefault(i => i.Srid == srid);

        if (selected == null)
        {
            selected = ToSridListItem(srid, AppSettings.CoordinateSystemSettings.DisplaySridName);
            InsertCurrentCoordinateSystem(selected);
        }

        SelectedItem = selected;
        // Committing here makes the stored value the baseline, not a change.
        CommitChanges();
    }

    /// <summary>
    /// After the base commit, every item's IsSelected mirrors the committed selection, so only the
    /// committed item is flagged.
    /// </summary>
    public override void CommitChanges(bool updateOriginal = true)
    {
        base.CommitChanges(updateOriginal);

        foreach (var csi in AvailableItems.OfType<CoordinateSystemPickListItem>())
        {
            csi.Item.IsSelected = Equals(Parameter.SelectedItem as CoordinateSystemPickListItem, csi);
        }
    }

    private Task ShowSearch()
    {
        var message = new SpatialReferenceSearchMessage(filterGeographic: _geographicOnly);

        // Once the search form closes, check the selected coordinate system
        message.AfterHidden(m =>
        {
            // No SRID means the search was closed without choosing; the previous choice is
            // restored so Other never stays selected.
            if (m.SelectedSrid.HasValue)
            {
                var newSelection = ToSridListItem(m.SelectedSrid.Value, m.SelectedSridName);

                UpdateDescription(newSelection, m.SelectedSystem);

                // Items are compared with Contains, so an SRID already listed is not added twice.
                if (!AvailableItems.Contains(newSelection))
                {
                    InsertCurrentCoordinateSystem(newSelection);
                    Parameter.SetAvailableItems(AvailableItems.ToList());
                }

                SelectedItem = newSelection;
                // Recorded here as well because setting SelectedItem does not go through the Other
                // branch.
                _lastSelectedItem = newSelection;
            }
            else
            {
                SelectedItem = _lastSelectedItem;
            }
        });

        return message.Show();
    }

    /// <summary>
    /// Inserts an entry as the third item of the list, or at the end if the list has fewer than two items.
    /// </summary>
    private void InsertCurrentCoordinateSystem(CoordinateSystemPickListItem result)
    {
        if (!AvailableItems.Contains(result))
        {
            // Math.Min guards short lists: with three items it lands at index 2, with one item at
            // index 1.
            AvailableItems.Insert(Math.Min(AvailableItems.Count, 2), result);
        }
    }

    /// <summary>
    /// Check that the 'other' search option is not selected, and if so open the search view. Otherwise update the
    /// <see cref="AppSettings"/>. Launches search as a fire-and-forget task that completes when the search form
    /// is hidden.
    /// </summary>
    protected override void RaiseSelectedItemChanged()
    {
        // Other is never kept as a real selection; the search callback replaces it, so
        // _lastSelectedItem is not updated on this path.
        if (Equals(SelectedItem, CoordinateSystemPickListItem.Other))
        {
            // Show search view
            Logger.LogDebug("User selected 'other' so launching spatial reference search");
            ShowSearch().SafeFireAndForget(Logger);
        }
        else
        {
            _lastSelectedItem = SelectedItem;
            base.RaiseSelectedItemChanged();

            // When geographic filtering is active (e.g., projection output limited to geographic), external writers
            // such as KML may read the CoordinateSystemSettings; ensure they see the final, geographic selection
            // after the async fallback to WGS 84 (if any) completes
            if (_geographicOnly)
            {
                // The fallback runs after the base notification, so listeners may first see the
                // non-geographic choice and then WGS 84.
                EnsureGeographicSelection().SafeFireAndForget(Logger);
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected item, marking the current value's <see cref="CoordinateSystemItem.IsSelected"/> flag.
    /// </summary>
    public new CoordinateSystemPickListItem? SelectedItem
    {
        get => (CoordinateSystemPickListItem?)base.SelectedItem;
        set
        {
            // The outgoing item's flag is refreshed before the change and the incoming one after,
            // each compared to the committed Parameter selection and not to the pending one.
            var csi = SelectedItem;
            if (csi != null)
            {
                csi.Item.IsSelected = Equals(Parameter.SelectedItem as CoordinateSystemPickListItem, SelectedItem);
            }

            base.SelectedItem = value;

            if (value != null)
            {
                value.Item.IsSelected = Equals(Parameter.SelectedItem as CoordinateSystemPickListItem, value);
            }
        }
    }

    /// <summary>
    /// Fetches and interates the most recently used SRID values, and merges with the existing pick list
    /// </summary>
    public async Task LoadRecentSridOptions()
    {
        await TryLoadRecentSridOptions(this);

        // Look up each available item that needs a spatial reference to set the description
        foreach (var item in AvailableItems.OfType<CoordinateSystemPickListItem>())
        {
            // Items without a positive SRID, such as Auto, have nothing to look up.
            if (item.Srid <= 0)
            {
                continue;
            }

            // Items already holding both a description and a geographic flag skip the cache
            // lookup.
            if (item.Description is not null && item.IsGeographic is not null)
            {
                continue;
            }

            var cs = await CoordinateSystemsCache.Lookup(item.Srid, markAsRecent: false);
            UpdateDescription(item, cs);
        }

        // The recents arrive after the filter was applied, so they are filtered again here.
        if (_geographicOnly)
        {
            // Hide any recently used reference systems that are not geographic
            RemoveNonGeographicRecents();
        }
    }

    /// <summary>
    /// Removes any entries whose coordinate system has been resolved to a non-geographic system.
    /// </summary>
    private void RemoveNonGeographicRecents()
    {
        var items = AvailableItems.ToList();

        // Unresolved items (null IsGeographic) are kept; only items resolved as non-geographic are
        // removed.
        var removed = items.RemoveAll(i => i is CoordinateSystemPickListItem { IsGeographic: false });

        if (removed > 0)
        {
            Parameter.SetAvailableItems(items);
        }
    }

    private static void UpdateDescription(CoordinateSystemPickListItem item, ProjNet.CoordinateSystems.CoordinateSystem? coordinateSystem)
    {
        // Unknown or missing systems keep the existing description.
        var description = coordinateSystem switch
        {
            null => item.Description,
            ProjNet.CoordinateSystems.GeographicCoordinateSystem => "Geographic",
            ProjNet.CoordinateSystems.ProjectedCoordinateSystem => "Projected",
            ProjNet.CoordinateSystems.GeocentricCoordinateSystem => "Geocentric",
            _ => item.Description,
        };

        // A null system marks the item as not geographic, so the geographic filter removes it
        // later.
        item.IsGeographic = coordinateSystem is ProjNet.CoordinateSystems.GeographicCoordinateSystem;

        // Works with a null coordinate system since GetHorizontalDatum is called as an extension;
        // no datum name leaves the bare description.
        if (coordinateSystem.GetHorizontalDatum()?.Name is not { } name)
        {
            item.Description = description;
        }
        else
        {
            item.Description = $"{description} - {StringResources.SpatialRef_DatumPrefix}{name.Humanize()}";
        }
    }

    /// <summary>
    /// Creates pick list configuration for a coordinate system view model
    /// </summary>
    private static PickListConfigurationParameter CreatePickListConfiguration()
    {
        var defaultItems = new[]
        {
            CoordinateSystemPickListItem.Auto,
            CoordinateSystemPickListItem.Wgs84Utm,
            CoordinateSystemPickListItem.Other
        };

        // The first default, Auto, is the initial selection.
        return new PickListConfigurationParameter(defaultItems[0], defaultItems)
        {
            DisplayName = StringResources.SpatialRef_DisplayCoordinateSystemTitle,
            Description = StringResources.SpatialRef_DisplayCoordinateSystemDescription
        };
    }

    /// <summary>
    /// Loads a pick list parameter view model with all unique spatial reference ids from the
    /// <see cref="ICoordinateSystemsCache"/>
    /// </summary>
    /// <param name="sridComboBox">Pick list to load with SRID options</param>
    /// <param name="sridFilter">Optional filter on SRID results</param>
    public static async Task TryLoadRecentSridOptions(CoordinateSystemPickListViewModel sridComboBox, Func<IEnumerable<IRecentSridInfo>, Task<IEnumerable<IRecentSridInfo>>>? sridFilter = null)
    {
        var logger = sridComboBox.Logger;

        var csCache = sridComboBox.CoordinateSystemsCache;

        var settings = sridComboBox.AppSettings;

        logger.LogDebug("Fetching recently used SRID values");

        try
        {
            // Only the three most recent SRIDs are requested, and the filter is applied to those.
            var recentSrids = await csCache.GetRecent(3);

            if (recentSrids is not null)
            {
                if (sridFilter is not null)
                {
                    recentSrids = await sridFilter(recentSrids);
                }

                var newSridListItems = new List<CoordinateSystemPickListItem>(recentSrids.Select(ToSridListItem));

                // Some devices do not take kindly to GCS_WGS_1984 (EPSG 4326), so especially in the case where it's
                // the only entry, remove it and wait until the setting for SRID is updated - this means the api to
                // get the recently used SRIDs must return the projected SRID first

                if (newSridListItems.Count == 1 && newSridListItems[0].Srid == SpatialReferenceDirectory.Wgs84Srid)
                {
                    if (sridComboBox.AvailableItems.OfType<CoordinateSystemPickListItem>().Any(i => i.Type == CoordinateSystemType.Default))
                    {
                        newSridListItems.Clear();
                    }
                }

                // The stored display SRID leads the recents and is made selected, so it appears
                // even if not recently used.
                if (settings?.CoordinateSystemSettings?.DisplaySrid is > 0)
                {
                    var selected = ToSridListItem(settings.CoordinateSystemSettings.DisplaySrid.Value, settings.CoordinateSystemSettings.DisplaySridName);

                    if (!newSridListItems.Contains(selected))
                    {
                        newSridListItems.Insert(0, selected);
                    }

                    // Setting and committing only when the selection differs avoids needless
                    // change notifications.
                    if (!Equals(sridComboBox.SelectedItem, selected))
                    {
                        sridComboBox.SelectedItem = selected;
                        sridComboBox.CommitChanges();
                    }
                }

                // New items are appended after the existing list so the defaults stay at the top.
                var allItems = sridComboBox.AvailableItems.ToList();

                foreach (var i in newSridListItems)
                {
                    if (!allItems.Contains(i))
                    {
                        allItems.Add(i);
                    }
                }

                // Removing and appending keeps Other last after the merge.
                allItems.Remove(CoordinateSystemPickListItem.Other);
                allItems.Add(CoordinateSystemPickListItem.Other);

                sridComboBox.Parameter.SetAvailableItems(allItems);
            }
        }
        catch (Exception ex)
        {
            // A failure leaves the existing list as it was; it is logged and not rethrown.
            logger.LogError(ex, "Failed to get recently used SRIDs");
        }
    }

    public static CoordinateSystemPickListItem ToSridListItem(IRecentSridInfo t)
    {
        // A recent entry without a name is shown as "unspecified".
        return ToSridListItem(t.Srid, t.Name ?? "unspecified");
    }

    public static CoordinateSystemPickListItem ToSridListItem(long srid, string name)
    {
        return new CoordinateSystemPickListItem(new CoordinateSystemItem(srid, name), CoordinateSystemType.Srid);
    }
}
