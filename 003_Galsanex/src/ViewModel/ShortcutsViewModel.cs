using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.ViewModel;

/// <summary>
/// ViewModel for the shortcuts panel, displayed as an overlay on the MainPage.
/// </summary>
/// <remarks>
/// Constructor parameters should be treated as potentially nullable despite nullable reference types being enabled.
/// </remarks>
public sealed class ShortcutsViewModel : ViewModelBase
{
    private readonly ITemplateStorage _storage;
    private readonly IApplication _app;
    private readonly IGeolocationManager _geoLocationManager;
    private readonly ShortcutItemActions _itemActions;
    private readonly Func<bool, Task> _onCollapsedChanged;
    private bool _isCollapsed = false;
    private RelayCommand? _toggleCollapsedCommand;

    /// <summary>
    /// Initializes a new instance of the <see cref="ShortcutsViewModel"/> class.
    /// </summary>
    public ShortcutsViewModel(
        ITemplateStorage storage,
        IApplication app,
        IGeolocationManager geoLocationManager,
        ShortcutItemActions itemActions,
        Func<bool, Task> onCollapsedChanged)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _geoLocationManager = geoLocationManager ?? throw new ArgumentNullException(nameof(geoLocationManager));
        _itemActions = itemActions ?? throw new ArgumentNullException(nameof(itemActions));
        _onCollapsedChanged = onCollapsedChanged ?? throw new ArgumentNullException(nameof(onCollapsedChanged));
        // These subscriptions keep this instance reachable from the geolocation manager until
        // Dispose removes them, so an undisposed panel keeps receiving GPS updates.
        _geoLocationManager.IsListeningChanged += OnGpsStateChanged;
        _geoLocationManager.PositionChanged += OnGpsPositionChanged;

        // Raised for every Add and Clear, so a rebuild notifies once per item as well as once more
        // at its end.
        Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasShortcuts));
            OnPropertyChanged(nameof(ShowExpandedPanel));
            OnPropertyChanged(nameof(ShowCollapsedButton));
        };
    }

    /// <summary>
    /// Gets the shortcut items bound to provide a view to the user.
    /// </summary>
    public ObservableCollection<ShortcutItem> Items { get; } = [];

    /// <summary>
    /// Gets or sets the origin record for capture. When set, quick capture will create a child record relationship.
    /// </summary>
    public Record? CaptureOrigin { get; set; }

    /// <summary>
    /// Gets a value indicating whether there are any shortcuts configured.
    /// </summary>
    public bool HasShortcuts => Items.Count > 0;

    /// <summary>
    /// Gets a value indicating whether the expanded panel should be shown.
    /// </summary>
    public bool ShowExpandedPanel => HasShortcuts && !IsCollapsed;

    /// <summary>
    /// Gets a value indicating whether the collapsed button should be shown.
    /// </summary>
    public bool ShowCollapsedButton => HasShortcuts && IsCollapsed;

    /// <summary>
    /// Gets or sets a value indicating whether the panel is collapsed.
    /// </summary>
    public bool IsCollapsed
    {
        get => _isCollapsed;
        private set
        {
            if (SetProperty(ref _isCollapsed, value))
            {
                OnPropertyChanged(nameof(ShowExpandedPanel));
                OnPropertyChanged(nameof(ShowCollapsedButton));
            }
        }
    }

    /// <summary>
    /// Gets the command for toggling the collapsed state.
    /// </summary>
    public RelayCommand ToggleCollapsedCommand => _toggleCollapsedCommand ??= new RelayCommand(() =>
    {
        // The state flips before the callback runs, so the callback receives the new value; its
        // failures are only logged.
        IsCollapsed = !IsCollapsed;
        _onCollapsedChanged(IsCollapsed).SafeFireAndForget(Logger);
    });

    /// <summary>
    /// Sets the collapsed state from persisted data.
    /// </summary>
    public void SetCollapsed(bool collapsed) => IsCollapsed = collapsed;

    /// <summary>
    /// Highlights the shortcut matching the given record type ID for the onboarding coachmark.
    /// Pass null to clear all highlights.
    /// </summary>
    public void HighlightTarget(string? recordTypeId) => _app.InvokeOnUIAsync(() =>
    {
        foreach (var item in Items)
        {
            // A null ID matches nothing, so every item is cleared; otherwise at most the matching
            // items stay highlighted.
            item.IsCoachmarkTarget = recordTypeId != null && item.RecordType.Id == recordTypeId;
        }
    }).SafeFireAndForget(Logger);

    /// <summary>
    /// Expands the panel if it is currently collapsed. No-op if already expanded.
    /// </summary>
    public void Expand()
    {
        // Guarding here avoids invoking the persistence callback when nothing changed.
        if (IsCollapsed)
        {
            IsCollapsed = false;
            _onCollapsedChanged(false).SafeFireAndForget(Logger);
        }
    }

    /// <summary>
    /// Rebuilds the displayed items from the given shortcut configuration.
    /// </summary>
    public async Task RebuildAsync(Shortcuts? shortcuts)
    {
        var resolved = new List<ShortcutItem>();

        if (shortcuts != null)
        {
            foreach (var entry in shortcuts.Entries)
            {
                // Entries without a record type ID are dropped, as are IDs that storage cannot
                // resolve.
                if (string.IsNullOrEmpty(entry.RecordTypeId))
                {
                    continue;
                }

                var recordType = await _storage.LookupAsync<RecordType>(entry.RecordTypeId);

                if (recordType != null)
                {
                    resolved.Add(new ShortcutItem(recordType, _itemActions)
                    {
                        IsPinned = entry.Pinned,
                        QuickCaptureEnabled = entry.QuickCaptureEnabled,
                    });
                }
            }
        }

        // Reversing puts the last configured entry first in Items; entries that were skipped or
        // did not resolve leave no gap.
        resolved.Reverse();

        // Items is only mutated on the UI thread because bound views observe its CollectionChanged
        // events.
        await _app.InvokeOnUIAsync(() =>
        {
            Items.Clear();

            foreach (var item in resolved)
            {
                Items.Add(item);
            }

            OnPropertyChanged(nameof(HasShortcuts));
            OnPropertyChanged(nameof(ShowExpandedPanel));
            OnPropertyChanged(nameof(ShowCollapsedButton));
        });

        // Capturability and GPS state are set after the new items exist; running them earlier
        // would update the items being replaced.
        await RefreshCapturabilityAsync().ConfigureAwait(false);
        await _app.InvokeOnUIAsync(RefreshGpsFixState).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the <see cref="ShortcutItem.IsQuickCapturable"/> state for all displayed items,
    /// e.g. when required capabilities change (photo, attachment, component record type).
    /// </summary>
    public async Task RefreshCapturabilityAsync()
    {
        // Iterates a snapshot because each await can let a rebuild clear and refill Items
        // meanwhile.
        foreach (var item in new List<ShortcutItem>(Items))
        {
            // The block reason depends on CaptureOrigin, so changing the origin needs another
            // refresh to take effect.
            var reason = await item.RecordType.GetQuickCaptureBlockReasonAsync(_storage, CaptureOrigin).ConfigureAwait(false);

            await _app.InvokeOnUIAsync(() =>
            {
                item.QuickCaptureBlockReason = reason;
                item.IsQuickCapturable = reason == QuickCaptureBlockReason.None;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Updates the <see cref="ShortcutItem.IsQuickCapturable"/> state for a specific record type.
    /// </summary>
    public void UpdateCapturability(string recordTypeId, QuickCaptureBlockReason reason)
    {
        // A null or empty ID returns without touching any item.
        if (string.IsNullOrEmpty(recordTypeId))
        {
            return;
        }

        _app.InvokeOnUIAsync(() =>
        {
            foreach (var item in Items)
            {
                if (item.RecordType.Id == recordTypeId)
                {
                    item.QuickCaptureBlockReason = reason;
                    item.IsQuickCapturable = reason == QuickCaptureBlockReason.None;
                }
            }
        }).SafeFireAndForget(Logger);
    }

    /// <summary>
    /// Updates the HasGpsFix property on all shortcut items based on current GPS state.
    /// </summary>
    private void RefreshGpsFixState()
    {
        // Read once so every item shows the same fix state for this pass.
        var hasFix = HasValidFix();

        foreach (var item in Items)
        {
            item.HasGpsFix = hasFix;
        }
    }

    private bool HasValidFix() => _geoLocationManager.HasUsableQuickCaptureFix();

    /// <summary>
    /// Both GPS events may arrive off the UI thread, so the refresh is marshalled before items are
    /// touched.
    /// </summary>
    private void OnGpsStateChanged(object? sender, EventArgs e) =>
        _app.InvokeOnUIAsync(RefreshGpsFixState).SafeFireAndForget(Logger);

    private void OnGpsPositionChanged(object? sender, GnssPositionReceivedEventArgs e) =>
        _app.InvokeOnUIAsync(RefreshGpsFixState).SafeFireAndForget(Logger);

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _geoLocationManager.IsListeningChanged -= OnGpsStateChanged;
            _geoLocationManager.PositionChanged -= OnGpsPositionChanged;
        }

        base.Dispose(disposing);
    }
}
