/*
 * Marks a square area on a parent map and downloads the map tiles inside it for offline use.
 * SetParentMap places the overlay in the map's grid and subscribes to viewport changes. Each
 * viewport change refreshes the tile-count text and, unless the user typed a name, the suggested
 * database filename. On download, the click handler checks the layer and source and estimates the
 * tile count, then either starts the download or offers a capped subset. StartDownload runs the
 * downloader on a background task behind a cancellable progress message and then collapses the
 * overlay. While visible, the overlay hides the parent map's add button and restores it when
 * hidden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using MapControl;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Wpf.OfflineLayers;
using Galsanex.Wpf.Properties;
using Galsanex.Wpf.Views;
using Galsanex.Wpf.Views.MapViews;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.Wpf.Views.MapViews;
using BoundingBox = MapControl.BoundingBox;

public partial class MapDownloadOverlayView
{
    /// <summary>
    /// Threshold above which the user is asked to download a subset. It is also the cap handed to
    /// every downloader and the top bucket in the analytics counts.
    /// </summary>
    public const int DefaultTileLimit = 100000;

    public MapDownloadOverlayView()
    {
        InitializeComponent();
        DownloadAreaGrid.SizeChanged += OnGridSizeChanged;
        IsVisibleChanged += WhenVisibilityChanges;
    }

    /// <summary>
    /// Last filename suggested automatically. While the text box still equals it, the next viewport
    /// change may overwrite the name; once the user edits it, their name is kept.
    /// </summary>
    private string? _lastComputedFilename;

    /// <summary>
    /// Add-button state saved when the overlay appears. Null means nothing to restore, so a hide
    /// without a prior show leaves the button alone.
    /// </summary>
    private bool? _wasAddButtonEnabled;

    private void WhenVisibilityChanges(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Does nothing until a parent map whose DataContext is a WorkspaceMapViewModel is
        // attached.
        if ((ParentMap?.DataContext as WorkspaceMapViewModel) is not { } parentMapViewModel)
            return;

        if (IsVisible)
        {
            _wasAddButtonEnabled = parentMapViewModel.ShowAddButton;
            parentMapViewModel.ShowAddButton = false;
        }
        else if (_wasAddButtonEnabled.HasValue)
        {
            parentMapViewModel.ShowAddButton = _wasAddButtonEnabled.Value;
            // Cleared so a second hide does not reapply an old value.
            _wasAddButtonEnabled = null;
        }
    }

    public WorkspaceMapView ParentMap { get; private set; } = null!;

    /// <summary>
    /// Set to DefaultTileLimit by DownloadSubset and then passed to GetTileGrids on every later
    /// count in this view.
    /// </summary>
    public int? TileLimit { get; set; }

    private void OnGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Landscape grid: two fill panels flank the square cutout left and right, each taking half
        // the leftover width. For example, a 1000x600 grid with a 600-wide cutout gives two
        // 200-wide fills. A NaN height lets them stretch vertically.
        if (DownloadAreaGrid.ActualWidth > DownloadAreaGrid.ActualHeight)
        {
            NonUniformFill1.HorizontalAlignment = HorizontalAlignment.Left;
            NonUniformFill2.HorizontalAlignment = HorizontalAlignment.Right;

            NonUniformFill1.VerticalAlignment = NonUniformFill2.VerticalAlignment = VerticalAlignment.Stretch;
            NonUniformFill1.Width = NonUniformFill2.Width = (DownloadAreaGrid.ActualWidth - SquareCutoutViewbox.ActualWidth) / 2;

            NonUniformFill1.Height = NonUniformFill2.Height = Double.NaN;
        }
        else
        {
            // Portrait or square grid: the fills sit above and below the cutout, each half the
            // leftover height, with NaN width so they stretch.
            NonUniformFill1.VerticalAlignment = VerticalAlignment.Top;
            NonUniformFill2.VerticalAlignment = VerticalAlignment.Bottom;

            NonUniformFill1.HorizontalAlignment = NonUniformFill2.HorizontalAlignment = HorizontalAlignment.Stretch;
            NonUniformFill1.Height = NonUniformFill2.Height = (DownloadAreaGrid.ActualHeight - SquareCutoutViewbox.ActualHeight) / 2;

            NonUniformFill1.Width = NonUniformFill2.Width = Double.NaN;
        }
    }

    /// <summary>
    /// Must be called before the overlay is shown, since ParentMap starts as null and the count and
    /// download paths dereference it.
    /// </summary>
    public void SetParentMap(WorkspaceMapView workspaceMapView)
    {
        ParentMap = workspaceMapView;
        workspaceMapView.MainGrid.Children.Add(this);
        ParentMap.MapView.Map.ViewportChanged += OnMapViewportChanged;
    }

    private void OnMapViewportChanged(object? sender, ViewportChangedEventArgs e)
    {
        InvalidateDownloadText();
    }

    /// <summary>
    /// Fire-and-forget from the viewport event. It returns at once while hidden, so panning without
    /// the overlay does no counting.
    /// </summary>
    private async void InvalidateDownloadText()
    {
        if (!IsVisible)
            return;

        var boundingBox = GetDownloadRegionBoundingBox();

        var smartMap = ParentMap.MapView.Map;
        var layer = smartMap.MapLayer as MapTileLayer;
        if (layer != null)
        {
            var tileCount = GetDownloadTileCount(boundingBox, smartMap, layer);

            // Shows the tile count summed over all grids and the current zoom rounded to a whole
            // number.
            DownloadText.Text = string.Format(StringResources.Map_TileCountZoomFormat, tileCount, smartMap.ZoomLevel.ToString("N0"));
            DownloadText.Foreground = System.Windows.Media.Brushes.White;
        }
        else
        {
            DownloadText.Text = StringResources.MapDownload_NoActiveLayer;
            DownloadText.Foreground = System.Windows.Media.Brushes.Red;
        }

        // Replaces the name only when it is blank or still the last suggestion, so a typed name
        // survives panning and zooming.
        if (string.IsNullOrWhiteSpace(MapNameTextBox.Text) || MapNameTextBox.Text == _lastComputedFilename)
        {
            if (layer != null)
            {
                // Stored before being written to the box so the comparison above recognises it
                // next time.
                var filename = _lastComputedFilename = await MBTileDownloader.GetDatabaseFilename(boundingBox, layer.SourceName, smartMap.ZoomLevel);
                MapNameTextBox.Text = filename;
            }
        }
    }

    private int GetDownloadTileCount(BoundingBox boundingBox, SmartMap map, MapTileLayer layer)
    {
        int maxDownloadZoom = GetMaxDownloadZoom(map, layer);

        // Adds up GetTileCount over each grid GetTileGrids returns for the cutout's rendered size,
        // from the current zoom up to the max download zoom, with the map heading and TileLimit.
        return MBTileDownloader.GetTileGrids(boundingBox, SquareCutoutViewbox.RenderSize, map.ZoomLevel, maxDownloadZoom, map.Heading, TileLimit)
            .Select(g => g.GetTileCount())
            .Sum();
    }

    private static int GetMaxDownloadZoom(MapBase map, MapTileLayer layer)
    {
        // Three caps apply: the layer's max, then 19 below zoom 14 or 21 otherwise, then the
        // truncated current zoom plus 10. Zoom 5.7 with layer max 20 gives min(20,19)=19, then
        // min(15,19)=15. Zoom 15.2 with layer max 22 gives 21.
        int maxDownloadZoom = Math.Min(layer.MaxZoomLevel, map.ZoomLevel < 14 ? 19 : 21);
        maxDownloadZoom = Math.Min((int)map.ZoomLevel + 10, maxDownloadZoom);
        return maxDownloadZoom;
    }

    private BoundingBox? GetDownloadRegionBoundingBox()
    {
        if (!IsVisible || Parent == null)
        {
            return null;
        }

        // Bounds of the cutout square in the parent map's coordinates, converted to a geographic
        // bounding box.
        var downloadBoundsInTargetMap = DownloadAreaSquare.GetBounds(ParentMap);

        return ParentMap.MapView.Map.ViewRectToBoundingBox(downloadBoundsInTargetMap);
    }

    /// <summary>
    /// Hides the <see cref="MapDownloadOverlayView"/> overlay.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Event handler, so the whole body is wrapped to turn any failure into an error dialog and a
    /// log entry.
    /// </summary>
    private async void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        App.Logger.LogInformation("Download button clicked.");
        try
        {
            if (ParentMap.MapView.Map.MapLayer is not MapTileLayer layer)
            {
                await UserNotification.ShowWarning(StringResources.MapDownload_NoLayerAvailable, StringResources.MapDownload_Failed_Title);
                return;
            }

            // Check if the current map source supports offline downloads
            var baseMapSource = ParentMap.ViewModel?.Map?.BaseMapLayerSource;
            // Rejects a missing source and the Google tile sources, naming the source's display
            // name in the warning.
            if (baseMapSource?.Source is not { } source || source is MapTileSource.GoogleSatellite or MapTileSource.GoogleRoad or MapTileSource.GoogleHybrid or MapTileSource.GoogleTerrain)
            {
                await UserNotification.ShowWarning(string.Format(StringResources.MapDownload_OfflineUnavailable, baseMapSource?.DisplayName), StringResources.MapDownload_OfflineNotSupported_Title);
                return;
            }

            var boundingBox = GetDownloadRegionBoundingBox()!;

            int tileCount = GetDownloadTileCount(boundingBox, ParentMap.MapView.Map, layer);
            App.Logger.LogInformation($"User download request for {tileCount} tiles");

            // Over the limit, the method returns after the warning. A subset download, if chosen,
            // runs from the notification's action.
            if (tileCount > DefaultTileLimit)
            {
                await UserNotification.ShowWarning(StringResources.MapDownload_RegionTooLarge, StringResources.MapDownload_RegionTooLarge_Title, NotificationAction.ForAction(() => DownloadSubset(layer, boundingBox), StringResources.MapDownload_DownloadSubset, true), NotificationAction.NoOp(StringResources.Dialog_Cancel));
                return;
            }

            await StartDownload(layer, boundingBox);
            App.Logger.LogDebug("Download completed");
        }
        catch (Exception exc)
        {
            await UserNotification.ShowError($"{StringResources.MapDownload_InitiateFailed_Prefix}{exc.Message}", StringResources.MapDownload_Failed_Title);
            App.Logger.LogError(exc, "Offline map download failed");
        }
    }

    private async Task DownloadSubset(MapTileLayer layer, BoundingBox boundingBox)
    {
        // Leaves TileLimit set, so later on-screen counts are capped as well, then starts the same
        // download.
        TileLimit = DefaultTileLimit;
        await StartDownload(layer, boundingBox);
    }

    private async Task StartDownload(MapTileLayer layer, BoundingBox boundingBox)
    {
        // The downloader's cap is always DefaultTileLimit whatever TileLimit holds. The output
        // name is taken from the text box at this moment.
        await using var downloader = new MBTileDownloader
        {
            TileLimit = DefaultTileLimit,
            Filename = MapNameTextBox.Text,
        };

        var tokenSource = new CancellationTokenSource();
        // Cancelling the token source starts downloader.Cancel without waiting inside the
        // callback. The registration is disposed when the method ends.
        using var tokenReg = tokenSource.Token.Register(() =>
        {
            var cr = CancelDownload(downloader);
            AsyncAwaitBestPractices.SafeFireAndForgetExtensions.SafeFireAndForget(cr);
        });

        // The token source is handed to the progress message, and cancelling it runs the
        // registration above.
        var msg = new ProgressMessage(StringResources.Map_DownloadingTiles, Progress.None, true, tokenSource);
        await msg.Show();

        // Zoom, heading, max zoom, tile source and name are read here so the background task works
        // from the values at click time.
        double zoomLevel = ParentMap.MapView.Map.ZoomLevel, heading = ParentMap.MapView.Map.Heading;
        int maxZoom = GetMaxDownloadZoom(ParentMap.MapView.Map, layer);
        var tileSource = layer.TileSource;
        var sourceName = layer.SourceName;

        void OnProgressChanged(object? o, ProgressEventArgs args)
        {
            msg.Status = string.Format(StringResources.Map_DownloadedTilesFormat, args.CurrentWork, args.TotalWork);
            // The percentage is truncated to an integer before conversion.
            msg.UpdateProgress(Progress.FromPercentage((int)args.ProgressPercent));
        }

        try
        {
            await Task.Run(async () =>
            {
                var stopwatch = Stopwatch.StartNew();

                downloader.ProgressChanged += OnProgressChanged;

                // Pass actual rendered size not the control size because the control size is not accurate if ScaleType=UniformToFill is set
                await downloader.DownloadTilesAsync(boundingBox, tileSource, sourceName, zoomLevel, maxZoom, SquareCutoutViewbox.RenderSize, heading);
                downloader.ProgressChanged -= OnProgressChanged;

                App.Logger.LogInformation($"It took {stopwatch.ElapsedMilliseconds} ms to download {downloader.AttemptedTilesDownloaded} tiles");
                // Counts are sent as buckets rather than exact numbers. MatchedEstimate records
                // whether the attempted tiles equal the estimate.
                AnalyticsWrapper.TrackEvent("Download Offline Map", new Dictionary<string, string>
                {
                    { "Zoom", zoomLevel.ToString("N0") },
                    { "Downloaded", ToBucketString(downloader.AttemptedTilesDownloaded) },
                    { "EstimatedTiles", ToBucketString(downloader.EstimatedTotalTiles) },
                    { "MatchedEstimate", (downloader.AttemptedTilesDownloaded == downloader.EstimatedTotalTiles).ToString() },
                    { "Source", sourceName }
                });
            }); // Task.Run
        }
        catch (Exception exc)
        {
            // A failure is logged and shown as a toast, and execution continues so the message is
            // hidden and the overlay still closes.
            App.Logger.LogError(exc, exc.Message);
            await ToastNotification.ShowError($"{StringResources.MapDownload_Failed_Prefix}{exc.Message}");
        }
        finally
        {
            await msg.Hide();
        }

        downloader.Dispose(); // Sqlite connection cannot have async disposal ... yet

        // Collapsing after success or failure fires the visibility handler, which restores the add
        // button.
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Uses strict greater-than, so each bound falls into the bucket below it: 100 gives "10+", 101
    /// gives "100+", exactly 100000 gives "70000+" and 100001 gives "100000+".
    /// </summary>
    private string ToBucketString(int count)
    {
        if (count > DefaultTileLimit)
            return "100000+";
        else if (count > 70000)
            return "70000+";
        else if (count > 50000)
            return "50000+";
        else if (count > 25000)
            return "25000+";
        else if (count > 10000)
            return "10000+";
        else if (count > 5000)
            return "5000+";
        else if (count > 1000)
            return "1000+";
        else if (count > 100)
            return "100+";
        else if (count > 10)
            return "10+";
        else
        {
            return "<10";
        }
    }

    /// <summary>
    /// Wraps Cancel in a Task so the token callback can start it fire-and-forget.
    /// </summary>
    private async Task CancelDownload(MBTileDownloader downloader)
    {
        await downloader.Cancel();
    }
}
