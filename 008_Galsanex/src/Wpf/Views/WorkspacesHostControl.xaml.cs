using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Wpf.Properties;
using static System.Mvvm;
using Galsanex.Storage.Model.MetaData;
using static Galsanex.Storage.Model.MetaData.WorkspaceType;
using static Microsoft.Extensions.Logging.LoggerExtensions;

namespace Galsanex.Wpf.Views;

public partial class WorkspacesHostControl : UserControl
{
    /// <summary>
    /// Views are created lazily and cached, so switching back to a workspace reuses the same
    /// control instead of rebuilding it.
    /// </summary>
    private RecordDetailsView? _detailsView;
    private FrameworkElement? _listView;
    private WorkspaceMapView? _mapView;
    /// <summary>
    /// Held weakly so this control does not keep the view model alive; the getter returns null once
    /// it has been collected.
    /// </summary>
    private WeakReference<WorkspaceHostViewModel>? _viewmodel;
    private WorkspaceListView? _todoView;
    private WorkspaceListView? _historyView;
    private WorkspaceProjectDetailsView? _projectDetailsView;

    public WorkspacesHostControl()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        CoachmarkBubble.SizeChanged += OnCoachmarkLayoutChanged;
        SizeChanged += OnCoachmarkLayoutChanged;
    }

    void OnCoachmarkLayoutChanged(object sender, SizeChangedEventArgs e)
    {
        // Only re-place the bubble while it is shown; size changes of either the bubble or this
        // control move the target point.
        if (Viewmodel?.Coachmark?.IsVisible ?? false)
            PositionCoachmarkBubbleToTile();
    }

    WorkspaceHostViewModel? Viewmodel
    {
        // ReSharper disable once ArrangeAccessorOwnerBody
        get => _viewmodel != null && _viewmodel.TryGetTarget(out var vm)
            ? vm
            : null;
        // ReSharper disable once ArrangeAccessorOwnerBody
        set => _viewmodel = value is not null
            ? new WeakReference<WorkspaceHostViewModel>(value)
            : null;
    }

    #region Shortcut Tile Hold/Tap Gestures

    /// <summary>
    /// Hold duration before we fire the long-press action (and open the context menu).
    /// </summary>
    static readonly TimeSpan HoldDuration = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Movement beyond this threshold (in DIPs) cancels the hold-press-to-open.
    /// </summary>
    const double HoldMoveCancelThreshold = 14.0;

    // Per-tile hold state: only the tile currently being touched is stored here,
    // and timers are started/stopped on each TouchDown / TouchUp so a tile can
    // be tapped (action fires), held (menu opens), or dragged off (action
    // cancelled) without firing both.
    DispatcherTimer?     _holdTimer;
    FrameworkElement?    _holdTile;
    Point                _holdStart;
    bool                 _holdFired;

    // TouchDown primary entry point. Touch handlers (TouchDown/TouchMove/TouchUp)
    // are attached to every tile grid in the item template; the tile under the
    // finger captures the touch (`CaptureTouch`) so subsequent touch events route to it.
    void ShortcutTile_TouchDown(object sender, TouchEventArgs e)
    {
        if (sender is not FrameworkElement tile)
            return;

        // Only one tile is tracked at a time; a new touch replaces any earlier tile state.
        _holdTile   = tile;
        _holdFired  = false;
        _holdStart  = e.GetTouchPoint(tile).Position;

        SetPressed(tile, true);          // Visual feedback

        // Capturing keeps TouchMove and TouchUp on this tile even if the finger slides off it.
        tile.CaptureTouch(e.TouchDevice);

        _holdTimer ??= CreateHoldTimer();
        // Stop before Start so a reused timer restarts its full 500 ms interval instead of
        // continuing a previous countdown.
        _holdTimer.Stop();
        _holdTimer.Start();

        e.Handled = true;
    }

    void ShortcutTile_TouchMove(object sender, TouchEventArgs e)
    {
        if (_holdTile is null || _holdFired)
            return;

        var current = e.GetTouchPoint(_holdTile).Position;
        // Each axis is checked separately against 14 DIPs, so a move of 10 in X and 10 in Y still
        // counts as a hold.
        if (Math.Abs(current.X - _holdStart.X) > HoldMoveCancelThreshold ||
            Math.Abs(current.Y - _holdStart.Y) > HoldMoveCancelThreshold)
        {
            // Movement detected before the timer fired: cancel pending
            // hold-to-open.
            _holdTimer?.Stop();
            // Reuses the hold flag to suppress the tap on lift, so a drag fires neither the tap
            // nor the menu.
            _holdFired = true; // mark "consumed" so lifting the touch
                              // doesn't activate the tile
            SetPressed(_holdTile, false);
        }
    }

    void ShortcutTile_TouchUp(object sender, TouchEventArgs e)
    {
        _holdTimer?.Stop();

        var tile = sender as FrameworkElement;
        tile?.ReleaseTouchCapture(e.TouchDevice);
        SetPressed(tile, false);

        // Reaching here with the flag still false means neither the timer nor a move consumed the
        // touch, so this is a tap.
        if (!_holdFired)
        {
            // Short tap without enough movement → activate the tile.
            // The *hold* path (500 ms timer) just opens the context menu and
            // sets `_holdFired = true` so the UP doesn't double-fire.
            if (tile?.DataContext is ShortcutItem item &&
                item.TapCommand.CanExecute(null))
            {
                item.TapCommand.Execute(null);
            }
        }

        // Reset so the next TouchDown starts from a clean state regardless of which path ended
        // this touch.
        _holdFired = false;
        _holdTile  = null;
        e.Handled  = true;
    }

    // Non-touch (mouse) input only toggles the pressed visual.
    void ShortcutTile_MouseDown(object sender, MouseButtonEventArgs e) => SetPressed(sender, true);

    void ShortcutTile_MouseUp(object sender, MouseButtonEventArgs e) => SetPressed(sender, false);

    void ShortcutTile_MouseLeave(object sender, MouseEventArgs e) => SetPressed(sender, false);

    // Get the ShortcutItem bound to the tapped element and
    // flip its IsPressed state.
    static void SetPressed(object? sender, bool pressed)
    {
        // Pressed state lives on the bound item so the template can style it; elements bound to
        // anything else are ignored.
        if (sender is FrameworkElement fe && fe.DataContext is ShortcutItem item)
            item.IsPressed = pressed;
    }

    DispatcherTimer CreateHoldTimer()
    {
        var timer = new DispatcherTimer { Interval = HoldDuration };
        // One timer is shared by all tiles, so the handler reads the current tile from the field
        // rather than capturing it.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _holdFired = true;          // mark "already executed"
            SetPressed(_holdTile, false);
            if (_holdTile?.ContextMenu is { } cm)
            {
                // Position the context menu relative to the tile because touchscreens 
                // pass pointers past the menu if placed at screen origin
                cm.PlacementTarget = _holdTile;
                cm.IsOpen          = true;
            }
        };
        return timer;
    }
    #endregion

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A hard cast: a DataContext of any other non-null type throws here.
        var dc = (WorkspaceHostViewModel) DataContext;
        Viewmodel = dc;
        if (dc is not null)
        {
            // Weak handlers let the view model be collected without this control unsubscribing
            // first.
            WeakEventManager<WorkspaceHostViewModel, PropertyChangedEventArgs>.AddHandler(dc, nameof(INotifyPropertyChanged.PropertyChanged), OnViewModelPropertyChanged);
            WeakEventManager<WorkspaceHostViewModel, PreviewGenerateReportArgs>.AddHandler(dc, nameof(WorkspaceHostViewModel.PreviewGenerateReport), OnPreviewGenerateReport);
            WeakEventManager<CoachmarkViewModel, PropertyChangedEventArgs>.AddHandler(dc.Coachmark, nameof(INotifyPropertyChanged.PropertyChanged), OnCoachmarkPropertyChanged);
            // Load the view for the workspace already selected, since no change notification will
            // arrive for it.
            OnCurrentWorkspaceChanged(dc.CurrentWorkspace);
        }
    }

    void Unsubscribe()
    {
        var dc = Viewmodel;
        if (dc is null)
            return;

        WeakEventManager<WorkspaceHostViewModel, PropertyChangedEventArgs>.RemoveHandler(dc, nameof(INotifyPropertyChanged.PropertyChanged), OnViewModelPropertyChanged);
        WeakEventManager<WorkspaceHostViewModel, PreviewGenerateReportArgs>.RemoveHandler(dc, nameof(WorkspaceHostViewModel.PreviewGenerateReport), OnPreviewGenerateReport);
        WeakEventManager<CoachmarkViewModel, PropertyChangedEventArgs>.RemoveHandler(dc.Coachmark, nameof(INotifyPropertyChanged.PropertyChanged), OnCoachmarkPropertyChanged);
    }

    void OnPreviewGenerateReport(object? sender, PreviewGenerateReportArgs e)
    {
        if (_mapView is not null)
            Current.InvokeOnUI(async () =>
            {
                // Include the current map view in the report when it is visible
                try
                {
                    if (_mapView.MapView is not null)
                    {
                        if (_mapView.MapView.IsVisible)
                        {
                            e.Msg.IncludeMap = true;
                            // The report window is not open yet, so the map is attached once its
                            // visibility changes.
                            e.Msg.IsShowingChanged += OnIsShowingChanged;
                        }
                        else
                            App.Logger.LogInformation("Map view was not visible when report was generated");
                    }
                }
                catch (Exception ex)
                {
                    App.Logger.LogError(ex, ex.Message);
                    await Mvvm.Core.Notification.ToastNotification.ShowError(StringResources.MapSnapshot_FailedPrefix + ex.Message);
                }
            });
    }

    /// <summary>
    /// ReportViewer doesn't follow MVVM (it's some child of a child control whose
    /// DataContext isn't easily reachable), so we do this hacky
    /// workaround where we load the map view into the report view afterward.
    /// </summary>
    void OnIsShowingChanged(object? sender, EventArgs e)
    {
        if (sender is GenerateQuickReportMessage msg)
        {
            // Detach first so the map is added only once per report message.
            msg.IsShowingChanged -= OnIsShowingChanged;

            // If the report is not yet loaded, add the map once it is
            if (msg.ViewModel != null)
                msg.ViewModel.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(GenerateQuickReportViewModel.ReportMetaData))
                        InvalidateMapViewMetaData(msg);
                };

            InvalidateMapViewMetaData(msg);
        }
    }

    void InvalidateMapViewMetaData(GenerateQuickReportMessage msg)
    {
        // The key check makes repeated calls harmless: the map is added at most once per metadata
        // dictionary.
        if (msg.ViewModel?.ReportMetaData is Dictionary<string, object> metaData && !metaData.ContainsKey("MapView"))
        {
            if (_mapView?.MapView != null)
                metaData["MapView"] = _mapView.MapView;
        }
    }

    public static void SaveToPng(FrameworkElement visual, string fileName)
    {
        // Create a PNG encoder.
        var encoder = new PngBitmapEncoder();

        // Use the generic save-using-encoder function.
        SaveUsingEncoder(visual, fileName, encoder);
    }

    public static void SaveUsingEncoder(FrameworkElement visual, string fileName, BitmapEncoder encoder)
    {
        var directory = Path.GetDirectoryName(fileName);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        // Create a Render Target Bitmap.
        var bitmap = new RenderTargetBitmap(
            (int) visual.ActualWidth, (int) visual.ActualHeight, 96, 96, PixelFormats.Pbgra32);

        // Render the UI Element into the bitmap.
        bitmap.Render(visual);

        // Create a Bitmap Frame from the result of the renderer.
        var currentFrame = BitmapFrame.Create(bitmap);

        // Add the new frame to the encoders frame collection.
        encoder.Frames.Add(currentFrame);

        // Write away!
        using var fs = File.Create(fileName);
        encoder.Save(fs);
    }

    void OnCoachmarkPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CoachmarkViewModel.IsVisible))
            return;

        if (Viewmodel?.Coachmark?.IsVisible ?? false)
            Dispatcher.BeginInvoke(PositionCoachmarkBubbleToTile, DispatcherPriority.Loaded);
    }

    void PositionCoachmarkBubbleToTile()
    {
        var recordTypeId = Viewmodel?.Coachmark?.TargetRecordTypeId;
        // Nothing to place without a target id or before the template parts exist.
        if (string.IsNullOrEmpty(recordTypeId) || ShortcutItemsControl is null || CoachmarkBubble is null)
            return;

        // Find the tile's ShortcutItem by its record type id.
        ShortcutItem? item = null;
        foreach (var entry in ShortcutItemsControl.Items)
        {
            if (entry is ShortcutItem candidate && candidate.RecordType?.Id == recordTypeId)
            {
                item = candidate;
                break;
            }
        }
        if (item is null)
            return;

        // Locate the tile (grid) container so the bubble can track its position.
        if (ShortcutItemsControl.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement tileElement ||
            tileElement.ActualWidth <= 0)
            return;

        var tileBounds = tileElement.TransformToVisual(this).TransformBounds(
            new Rect(0, 0, tileElement.ActualWidth, tileElement.ActualHeight));

        var width = CoachmarkBubble.ActualWidth;
        var height = CoachmarkBubble.ActualHeight;

        // Right-align the bubble against the tile's left edge, vertically centered with it.
        var left = tileBounds.Left - 13 - width;
        var top = tileBounds.Top + (tileBounds.Height / 2) - (height / 2);

        // Keep the bubble on screen.
        left = Math.Max(8, left);
        // Clamped to an 8 DIP margin; the bottom limit is applied first, then the top, so a bubble
        // taller than the control sticks to the top.
        top = Math.Max(8, Math.Min(top, ActualHeight - height - 8));

        CoachmarkBubble.Margin = new Thickness(left, top, 0, 0);
    }

    void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceHostViewModel.CurrentWorkspace))
        {
            // Property changes can arrive off the UI thread, so the view swap is marshalled back
            // to it.
            Current.BeginInvokeOnUI(Execute);

            void Execute() =>
                OnCurrentWorkspaceChanged(Viewmodel?.CurrentWorkspace!);
        }
        else if (e.PropertyName == nameof(WorkspaceHostViewModel.IsCleaned))
        {
            // Once the view model reports it is cleaned, stop listening so no further events reach
            // this control.
            if (Viewmodel?.IsCleaned ?? false)
                Unsubscribe();
        }
    }

    void OnCurrentWorkspaceChanged(WorkspaceTypeViewModel selected)
    {
        if (selected is null)
            return;

        App.Logger.LogDebug("Loading workspace view: {Type}", selected.Type);
        UIElement? view = selected.Type switch
        {
            History => LoadHistoricalView(),
            Todo => LoadToDoView(),
            List => LoadListView(),
            WorkspaceType.Map => LoadMapView(),
            Details => LoadDetailsView(),
            ProjectDetails => LoadProjectDetailsView(),
            _ => null
        };
        // Types without a view here leave the current content in place.
        if (view is null)
            return;

        MainContent.Child = view;
        App.Logger.LogDebug("Loaded workspace view: {Type}", selected.Type);

        // Analytics
        AnalyticsWrapper.TrackEvent("WorkspaceTab", new Dictionary<string, string> { { "Name", selected.DisplayText }, { "Type", selected.Type.ToString() } });
    }

    UIElement LoadDetailsView()
    {
        if (_detailsView is null)
        {
            _detailsView = new RecordDetailsView();
            // Bound by path to the host's DataContext, so it follows RecordDetails without manual
            // updates.
            _detailsView.SetBinding(DataContextProperty, nameof(WorkspaceHostViewModel.RecordDetails));
        }
        return _detailsView;
    }

    UIElement LoadProjectDetailsView()
    {
        // Cached list-type views have their DataContext reassigned because the selected workspace
        // object can change between visits.
        if (_projectDetailsView is not null && _projectDetailsView.DataContext != Viewmodel.CurrentWorkspace)
            _projectDetailsView.DataContext = Viewmodel.CurrentWorkspace;

        return _projectDetailsView ??= new WorkspaceProjectDetailsView { DataContext = Viewmodel.CurrentWorkspace };
    }

    UIElement? LoadMapView()
    {
        if (_mapView is null)
        {
            _mapView = new WorkspaceMapView();
            _mapView.SetBinding(DataContextProperty, nameof(WorkspaceHostViewModel.MapViewModel));
        }
        return _mapView;
    }

    UIElement? LoadListView()
    {
        // Compares with the host view model but assigns the current workspace.
        if (_listView is not null && _listView.DataContext != Viewmodel)
            _listView.DataContext = Viewmodel.CurrentWorkspace;

        return _listView ??= new WorkspaceListView { DataContext = Viewmodel.CurrentWorkspace };
    }

    UIElement LoadToDoView()
    {
        if (_todoView is not null && _todoView.DataContext != Viewmodel.CurrentWorkspace)
            _todoView.DataContext = Viewmodel.CurrentWorkspace;

        return _todoView ??= new WorkspaceListView { DataContext = Viewmodel.CurrentWorkspace };
    }

    UIElement LoadHistoricalView()
    {
        if (_historyView is not null && _historyView.DataContext != Viewmodel.CurrentWorkspace)
            _historyView.DataContext = Viewmodel.CurrentWorkspace;

        return _historyView ??= new WorkspaceListView { DataContext = Viewmodel.CurrentWorkspace };
    }
}
