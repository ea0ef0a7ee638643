using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

/// <summary>
/// Configuration for <see cref="ShortcutItem"/> commands.
/// </summary>
public sealed class ShortcutItemActions
{
    /// <summary>
    /// Every action defaults to a completed no-op, so a caller can set only the callbacks it needs.
    /// </summary>
    public Func<RecordType, Task> Tap { get; init; } = _ => Task.CompletedTask;
    public Func<ShortcutItem, Task> TogglePin { get; init; } = _ => Task.CompletedTask;
    public Func<ShortcutItem, Task> ToggleQuickCapture { get; init; } = _ => Task.CompletedTask;
    public Func<ShortcutItem, Task> Remove { get; init; } = _ => Task.CompletedTask;
    public Func<ShortcutItem, Task> LongPress { get; init; } = _ => Task.CompletedTask;
}

/// <summary>
/// Transient ViewModel wrapping a <see cref="RecordType"/> for display on the data browsing screen.
/// </summary>
public sealed class ShortcutItem : ViewModelBase
{
    private readonly ShortcutItemActions _actions;

    public ShortcutItem(RecordType recordType, ShortcutItemActions actions)
    {
        // Null arguments fail right away here rather than later inside a command.
        RecordType = recordType ?? throw new ArgumentNullException(nameof(recordType));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
    }

    /// <summary>The underlying RecordType.</summary>
    public RecordType RecordType { get; }

    /// <summary>Display name, mapped to <see cref="RecordType.Name"/>.</summary>
    public string Name => RecordType.Name;

    /// <summary>Hex color, mapped to <see cref="RecordType.Color"/>.</summary>
    public string? Color => RecordType.Color;

    /// <summary>Derived icon based on geometry type.</summary>
    public AppIcon Icon => RecordType.GetIcon();

    private bool _isQuickCapturable;
    /// <summary>Whether this shortcut supports fast mapping.</summary>
    public bool IsQuickCapturable
    {
        get => _isQuickCapturable;
        set
        {
            // Every derived property that reads IsQuickCapturable is raised here, and the toggle
            // command's CanExecute is refreshed. A new derived property that depends on this flag
            // must be added to this list.
            if (SetProperty(ref _isQuickCapturable, value))
            {
                OnPropertyChanged(nameof(ShowQuickCaptureBadge));
                OnPropertyChanged(nameof(CanToggleQuickCapture));
                OnPropertyChanged(nameof(IsQuickCaptureToggleOn));
                OnPropertyChanged(nameof(QuickCaptureMenuHint));
                OnPropertyChanged(nameof(QuickCaptureBadgeReady));
                OnPropertyChanged(nameof(ShowQuickCaptureOffSlash));
                // The null-conditional leaves the command alone if it was never built; it reads
                // the current value when it is first created.
                _toggleQuickCaptureCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    private bool _quickCaptureEnabled = true;
    /// <summary>
    /// Per-user preference for whether one-tap capture is active. Independent of
    /// <see cref="IsQuickCapturable"/> — when false the badge shows an "off" slash.
    /// Defaults to <c>true</c>.
    /// </summary>
    public bool QuickCaptureEnabled
    {
        get => _quickCaptureEnabled;
        set
        {
            // Only the derived properties that read QuickCaptureEnabled are raised.
            // CanToggleQuickCapture does not depend on it, so the toggle stays enabled while
            // paused.
            if (SetProperty(ref _quickCaptureEnabled, value))
            {
                OnPropertyChanged(nameof(IsQuickCaptureToggleOn));
                OnPropertyChanged(nameof(QuickCaptureBadgeReady));
                OnPropertyChanged(nameof(ShowQuickCaptureOffSlash));
            }
        }
    }

    private bool _hasGpsFix;
    /// <summary>
    /// Whether the device currently has a usable GPS fix. Combined with
    /// <see cref="IsQuickCapturable"/> to determine whether the badge should show as immediately
    /// tappable (Ready) versus needing a fix first.
    /// </summary>
    public bool HasGpsFix
    {
        get => _hasGpsFix;
        set
        {
            // The fix only affects the ready state; the off slash ignores GPS.
            if (SetProperty(ref _hasGpsFix, value))
            {
                OnPropertyChanged(nameof(QuickCaptureBadgeReady));
            }
        }
    }

    private bool _isPinned;
    /// <summary>Whether this shortcut is currently pinned to the quick access row.</summary>
    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (SetProperty(ref _isPinned, value))
            {
                OnPropertyChanged(nameof(PinMenuLabel));
                OnPropertyChanged(nameof(PinMenuHint));
            }
        }
    }

    private bool _isCoachmarkTarget;
    /// <summary>
    /// Whether this shortcut is currently the target of the coachmark callout.
    /// </summary>
    public bool IsCoachmarkTarget
    {
        get => _isCoachmarkTarget;
        set => SetProperty(ref _isCoachmarkTarget, value);
    }

    private bool _isPressed;
    /// <summary>
    /// Whether the cell is currently under a finger (or mouse) press.
    /// </summary>
    public bool IsPressed
    {
        get => _isPressed;
        set => SetProperty(ref _isPressed, value);
    }

    /// <summary>Badge is permanently visible for any fast-map-capable shortcut.</summary>
    public bool ShowQuickCaptureBadge => IsQuickCapturable;

    /// <summary>
    /// True only when the badge should render as a "ready to tap" action: the shortcut is
    /// fast-mappable, the user has the feature enabled, AND a GPS fix is currently available.
    /// </summary>
    public bool QuickCaptureBadgeReady => IsQuickCapturable && QuickCaptureEnabled && HasGpsFix;

    /// <summary>
    /// True when the shortcut is fast-mappable but the user has the feature paused.
    /// Drives the off-state slash overlay. Independent of GPS state.
    /// </summary>
    public bool ShowQuickCaptureOffSlash => IsQuickCapturable && !QuickCaptureEnabled;

    /// <summary>Whether the capture toggle can be flipped (only fast-mappable shortcuts).</summary>
    public bool CanToggleQuickCapture => IsQuickCapturable;

    /// <summary>
    /// Toggle state in the context menu; follows <see cref="QuickCaptureEnabled"/>.
    /// Forced false when the shortcut isn't fast-mappable.
    /// </summary>
    public bool IsQuickCaptureToggleOn => IsQuickCapturable && QuickCaptureEnabled;

    /// <summary>
    /// This is only read while IsQuickCapturable is false, through QuickCaptureMenuHint.
    /// </summary>
    private QuickCaptureBlockReason _quickCaptureBlockReason;
    /// <summary>
    /// When <see cref="IsQuickCapturable"/> is false, says why so the context menu can
    /// show a shortcut-specific reason.
    /// </summary>
    public QuickCaptureBlockReason QuickCaptureBlockReason
    {
        get => _quickCaptureBlockReason;
        set
        {
            if (SetProperty(ref _quickCaptureBlockReason, value))
            {
                OnPropertyChanged(nameof(QuickCaptureMenuHint));
            }
        }
    }

    /// <summary>
    /// Context menu pin row label (Pin/Unpin).
    /// </summary>
    public string PinMenuLabel => IsPinned ? StringResources.Shortcut_UnpinLabel : StringResources.Shortcut_PinLabel;

    /// <summary>
    /// Gray helper under the pin context menu item.
    /// </summary>
    public string PinMenuHint => IsPinned ? StringResources.Shortcut_PinnedHint : StringResources.Shortcut_PinHint;

    /// <summary>
    /// Gray helper under the quick capture context menu item.
    /// </summary>
    public string QuickCaptureMenuHint
    {
        get
        {
            // A capturable shortcut always shows the ready hint, whatever block reason is stored.
            if (IsQuickCapturable)
            {
                return StringResources.Shortcut_FastMapReadyHint;
            }
            // Any unlisted reason, including the default value, falls back to the generic
            // not-available text.
            return QuickCaptureBlockReason switch
            {
                QuickCaptureBlockReason.MultiPointGeometry => StringResources.Shortcut_NotAvailableMultiPoint,
                QuickCaptureBlockReason.RequiredFields => StringResources.Shortcut_NotAvailableRequiredFields,
                QuickCaptureBlockReason.NoPointGeometry => StringResources.Shortcut_NotAvailableNoPoint,
                _ => StringResources.Shortcut_NotAvailable,
            };
        }
    }

    private AsyncRelayCommand? _tapCommand;
    /// <summary>Tap intent, passed to the configured tap action with the RecordType.</summary>
    public AsyncRelayCommand TapCommand => _tapCommand ??= new AsyncRelayCommand(() => _actions.Tap(RecordType));

    private AsyncRelayCommand? _togglePinCommand;
    /// <summary>Toggle pin state.</summary>
    public AsyncRelayCommand TogglePinCommand => _togglePinCommand ??= new AsyncRelayCommand(() => _actions.TogglePin(this));

    private AsyncRelayCommand? _toggleQuickCaptureCommand;
    /// <summary>Toggle fast-map capability via context menu. No-op unless <see cref="CanToggleQuickCapture"/>.</summary>
    public AsyncRelayCommand ToggleQuickCaptureCommand =>
        _toggleQuickCaptureCommand ??= new AsyncRelayCommand(
            () => _actions.ToggleQuickCapture(this),
            () => CanToggleQuickCapture);

    private AsyncRelayCommand? _removeCommand;
    /// <summary>Remove from quick access row.</summary>
    public AsyncRelayCommand RemoveCommand => _removeCommand ??= new AsyncRelayCommand(() => _actions.Remove(this));

    private AsyncRelayCommand? _longPressCommand;
    /// <summary>Long-press action.</summary>
    public AsyncRelayCommand LongPressCommand => _longPressCommand ??= new AsyncRelayCommand(() => _actions.LongPress(this));
}
