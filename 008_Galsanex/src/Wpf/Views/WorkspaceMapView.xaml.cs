/*
 * Code-behind for a map view that shows the offline MBTiles and image layers selected in the view
 * model, a pop-up for the selected record, and a download overlay. When the DataContext changes,
 * it subscribes weakly to the map view model's property changes, its selected offline layer
 * collection, download requests and layer updates, then syncs the layers on screen. Collection
 * changes flow into InvalidateOfflineLayers, which removes old layer options from the map and then
 * inserts new ones with assigned z-indices. Selected-record changes show or hide the pop-up and
 * recentre the map beside it, and zoom-to-bounds requests are intercepted so the pop-up's width is
 * taken into account.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Wpf.OfflineLayers;
using Galsanex.Wpf.Views.MapViews;
using DorneBex.DataSync.IO; using Galsanex.Services;
using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MapControl;
using Microsoft.Extensions.Logging;

namespace Galsanex.Wpf.Views {
	using BoundingBox = MapControl.BoundingBox;
	/// <summary>
	/// Interaction logic for WorkspaceMapView.xaml
	/// </summary>
	public partial class WorkspaceMapView : UserControl {
		/// <summary>
		/// Created lazily on the first download request and reused after that.
		/// </summary>
		private MapDownloadOverlayView _downloadOverlay;
		/// <summary>
		/// Created once on first selection, then detached from MainGrid when hidden and reattached
		/// when shown again, so its state is reused.
		/// </summary>
		private RecordGeometryPopUpView _recordPopup;

		/// <summary>
		/// Holds each MBTile layer this view has put on the map, keyed through
		/// OfflineLayerEqualityComparer rather than by reference.
		/// </summary>
		private readonly Dictionary<OfflineLayer, MBTileLayer> _offlineTileLayers = new Dictionary<OfflineLayer, MBTileLayer>(new OfflineLayerEqualityComparer());
		/// <summary>
		/// Image elements are held weakly, so an entry can outlive its MapImage and every lookup
		/// must check TryGetTarget.
		/// </summary>
		private readonly Dictionary<OfflineLayer, WeakReference<MapImage>> _offlineImageLayers = new Dictionary<OfflineLayer, WeakReference<MapImage>>(new OfflineLayerEqualityComparer());
		/// <summary>
		/// Options currently shown; on a collection Reset this list stands in for the removed
		/// items, which the event does not report.
		/// </summary>
		private readonly List<OfflineLayerOption> _shownLayerOptions = new List<OfflineLayerOption>();

		public WorkspaceMapView() {
			// Stays hidden until OnDataContextChanged sees a non-null DataContext.
			Visibility = Visibility.Hidden;
			this.DataContextChanged += this.OnDataContextChanged;

			this.InitializeComponent();

			// Intercepted so zooming can leave room for the record pop-up when a record is
			// selected.
			this.MapView.PreviewZoomToBounds += this.OnPreviewZoomToBounds;
		}

		public WorkspaceMapViewModel ViewModel => DataContext as WorkspaceMapViewModel;

		public List<MBTileLayer> GetVectorTileLayers() {
			return this._offlineTileLayers.Values.Where(x => x.TileData.IsVectorTile == true).ToList();
		}

		/// <summary>
		/// Uses the label point, or else the bottom-left corner, converts it to view pixels, and
		/// shifts it right by half the pop-up width. It then converts back and makes that the new
		/// centre, so the record sits left of centre beside the pop-up. For example, with an
		/// unlaid-out pop-up (ActualWidth 0, MinWidth 300), the shift is 150 px. Any exception is
		/// only logged.
		/// </summary>
		private void CenterSelected(RecordScreenGeometry selected) {
			try {
				if (selected == null) { return; }
				Location loc = selected.GetLabelPoint()?.ToLocation(this.MapView?.Projector) ?? selected.GetBottomLeft()?.ToLocation(this.MapView?.Projector);

				if (loc == null) { return; }
				if (this.MapView.Map == null) { return; }
				if (this._recordPopup == null) {
					App.Logger.LogWarning("Cannot find pop-up to center around");
					return;
				}

				if (!selected.GeometryType.IsPoint()) {
					// Comparing to false lets a null map or bounds fall through and still centre;
					// only a known non-overlap stops it.
					if (this.ViewModel?.Map?.ViewportBounds?.Intersects(selected.BoundingBox) == false) { return; }
				}

				Point? point = this.MapView.Map.MapProjection.LocationToMap(loc);
				if (point == null) { return; }

				Point newPoint = this.MapView.Map.ViewTransform.MapToView(point!.Value) + new Vector(
					Math.Max(this._recordPopup.PopupContentBorder.ActualWidth, this._recordPopup.PopupContentBorder.MinWidth) / 2,
					0
				);
				Location newLoc = this.MapView.Map.MapProjection.MapToLocation(this.MapView.Map.ViewTransform.ViewToMap(newPoint));

				this.MapView.Map.TargetCenter = newLoc;

			} catch (Exception ex) {
				App.Logger.LogWarning(ex, ex.Message);
				App.Logger.LogError("Failed to center map with pop-up");
			}

		}

		private void HideSelectedRecordPopup() {
			if (this._recordPopup != null) {
				this.MainGrid.Children.Remove(this._recordPopup);
			}
		}

		/// <summary>
		/// Removes the old options first, then adds the new ones in the order given; new layers
		/// take z-indices from GetTopZIndex, so their order matters.
		/// </summary>
		private async Task InvalidateOfflineLayers(IList<OfflineLayerOption> newLayers, IList<OfflineLayerOption> oldLayers) {

			if (oldLayers != null) {
				foreach (OfflineLayerOption layerOption in oldLayers) {
					OfflineLayer layer = layerOption.Layer;

					this._shownLayerOptions.Remove(layerOption);
					layerOption.ZoomToBounds -= this.OnLayerZoomToBoundsRequested;
					layerOption.Disposed -= this.OnLayerOptionDisposed;

					switch (layer.OfflineType) {
						case OfflineType.MBTile:
							// A removed MBTile layer is hidden, taken off the map and out of the
							// dictionary, given a null file, and has its vector tile handler
							// unregistered.
							if (this._offlineTileLayers.ContainsKey(layer)) {
								var tileLayer = this._offlineTileLayers[layer];
								tileLayer.Visibility = Visibility.Hidden;
								this.MapView.Map.Children.Remove(tileLayer);
								this._offlineTileLayers.Remove(layer);

								await tileLayer.UpdateFile(null, this.ViewModel.Map.Layers, layer);

								this.ViewModel.Map.Layers.UnregisterVectorTileHandler(layer);
							} else {
								this.ViewModel.Logger.LogWarning($"Unable to hide offline layer {layer.Name}");
							}
							break;
						case OfflineType.Image:
							// The image is only removed if its weak target is still alive; the
							// dictionary entry itself is left in place.
							if (this._offlineImageLayers.TryGetValue(layer, out WeakReference<MapImage> reference) && reference.TryGetTarget(out MapImage image)) {
								this.MapView.Map.Children.Remove(image);
							} else {
								this.ViewModel.Logger.LogWarning($"Unable to hide offline layer {layer.Name}");
							}
							break;
					}
				}
			}

			// These must be in sorted order
			if (newLayers != null) {
				foreach (OfflineLayerOption layerOption in newLayers) {
					OfflineLayer layer = layerOption.Layer;

					// Scans from index 1 for the first child that is neither a tile nor an image
					// layer and inserts there. For children [base, tile, image, markers], position
					// becomes 3. If every child after index 0 is an offline layer, position stays
					// 1.
					int position = 1; // Z-Index of map services (you can still put stuff underneath these)
					for (int i = 1; i < this.MapView.Map.Children.Count; i++) {
						UIElement child = this.MapView.Map.Children[i];
						if (child is not MBTileLayer && child is not MapImage) {
							position = i;
							break;
						}
					}

					// Removing before adding keeps a re-added option from getting a second
					// ZoomToBounds handler; Disposed is added without this guard.
					layerOption.ZoomToBounds -= this.OnLayerZoomToBoundsRequested;
					layerOption.ZoomToBounds += this.OnLayerZoomToBoundsRequested;
					layerOption.Disposed += this.OnLayerOptionDisposed;
					if (!this._shownLayerOptions.Contains(layerOption)) {
						this._shownLayerOptions.Add(layerOption);
					}

					switch (layer.OfflineType) {
						case OfflineType.MBTile:

							// A layer already tracked is reloaded from its path and made visible.
							// The break skips the analytics event and the auto-zoom below.
							if (this._offlineTileLayers.TryGetValue(layer, out MBTileLayer tileLayer)) {
								await tileLayer.UpdateFile(layer.Path.FullPath, this.ViewModel.Map.Layers, layer);
								tileLayer.Visibility = Visibility.Visible;
								break;
							} else {
								tileLayer = new MBTileLayer(layerOption) {
									IsHitTestVisible = false, // Disable being able to interact with underlaying NavigationMap
								};
								await tileLayer.UpdateFile(layer.Path.FullPath, this.ViewModel.Map.Layers, layer);
								this.MapView.Map.Children.Insert(position, tileLayer);
								// Keeps a z-index the option already has; otherwise it takes the
								// next one above all tracked layers.
								layerOption.ZIndex ??= this.GetTopZIndex();
								Panel.SetZIndex(tileLayer, layerOption.ZIndex!.Value);
								App.Logger.LogInformation($"Added reference layer: {layer.Name} at z index: {layerOption.ZIndex}");
							}
							this._offlineTileLayers[layer] = tileLayer;

							AnalyticsWrapper.TrackEvent("Offline Layer Enabled");

							// Auto-zooms only when nothing was removed in the same call. That is
							// the case for the initial sync, but not for a Reset with layers
							// already shown. It also requires the viewport to neither contain nor
							// intersect the layer bounds, nor contain its centre.
							if (oldLayers == null || oldLayers.Count == 0) {
								GeographicBoundingBox viewportBounds = this.GetViewportBounds();
								if (!viewportBounds.Contains(layer.BoundingBox)
									&& !viewportBounds.Intersects(layer.BoundingBox)
									&& !viewportBounds.Contains(tileLayer.Center)) {

									// Not trying to hide offline map behind worldmap tiles, so just zoom to the lowest zoom level
									this.ZoomToLayer(tileLayer);
								}
							}
							break;

						case OfflineType.Image:
							MapImage image = null;
							if (this._offlineImageLayers.TryGetValue(layer, out WeakReference<MapImage> reference)) {
								reference.TryGetTarget(out image);
							}

							// If the tracked image is for the same layer and already on this map,
							// nothing changes. If it is for the same layer but detached, it is
							// reinserted. Otherwise any stale image is removed and a new one is
							// created.
							if (image != null && image.LayerSource?.Layer == layer) {
								if (image.Parent == this.MapView.Map) {
									break;
								}
							} else {
								if (image?.Parent == this.MapView.Map) {
									this.MapView.Map.Children.Remove(image);
								}

								image = await MapImage.CreateAsync(layerOption);
							}

							layerOption.ZIndex ??= this.GetTopZIndex();
							Panel.SetZIndex(image, layerOption.ZIndex!.Value);

							this._offlineImageLayers[layer] = new WeakReference<MapImage>(image);
							this.MapView.Map.Children.Insert(position, image);
							App.Logger.LogInformation($"Added image reference layer: {layer.Name} at z index: {layerOption.ZIndex}");

							BoundingBox bounds = image.BoundingBox;
							if (bounds != null) {
								this.ZoomToLayerIfNotVisible(bounds);
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// Zooms when the bounds lie fully outside the viewport, or when the map is below zoom 10
		/// and the viewport fully contains them.
		/// </summary>
		private void ZoomToLayerIfNotVisible(BoundingBox bounds) {
			var viewportBounds = this.GetViewportBounds();
			var geoBounds = new GeographicBoundingBox(bounds.South, bounds.West, bounds.North, bounds.East);

			// Don't begin zooming to bounds if we overlap the most zoomed out level of the map unless we are too far in.
			if (!viewportBounds.Intersects(geoBounds) || (this.MapView.Map.ZoomLevel < 10 && viewportBounds.Contains(geoBounds))) {
				this.MapView.ZoomToBounds(bounds, animated: true);
			}
		}

		/// <returns>true if zooming was halted because an exception occurred, or if it was unecessary</returns>
		private bool ZoomToLayer(MBTileLayer offlineTileLayer) {
			// Bounds are skipped when West is zero or equals North; the code then falls back to
			// the layer centre.
			if (offlineTileLayer.Bounds is not null
				&& Math.Abs(offlineTileLayer.Bounds.West) > double.Epsilon
				&& Math.Abs(offlineTileLayer.Bounds.West - offlineTileLayer.Bounds.North) > double.Epsilon
			) {
				// Zero-size bounds only recentre on the north-west corner, without changing zoom.
				if (offlineTileLayer.Bounds.Width > 0 && offlineTileLayer.Bounds.Height > 0) {
					if (this.MapView.Map.MapProjection.BoundingBoxToMap(offlineTileLayer.Bounds) is Rect boundsRect) {
						double zoom = this.MapView.ComputeZoom(boundsRect, new Size(this.MapView.ActualWidth, this.MapView.ActualHeight));
						// If fitting the bounds would zoom below the layer's minimum, the map
						// centres and zooms to that minimum instead. For example, a fit zoom of 8
						// with MinZoomLevel 10 gives centre plus zoom 10.
						if (zoom >= offlineTileLayer.MinZoomLevel) {
							this.MapView.ZoomToBounds(offlineTileLayer.Bounds, animated: true);
						} else {
							this.MapView.Map.TargetCenter = offlineTileLayer.Bounds.Center;
							this.MapView.Map.TargetZoomLevel = offlineTileLayer.MinZoomLevel;
						}
					} else {
						// Shouldn't happen (could be pretty expensive because it forces a layout pass if not
						return true;
					}
				} else {
					this.MapView.Map.TargetCenter = new Location(offlineTileLayer.Bounds.North, offlineTileLayer.Bounds.West);
				}
			} else if (offlineTileLayer.Center != null && Math.Abs(offlineTileLayer.Center.X) > double.Epsilon) {
				// Location takes latitude then longitude, so Y comes before X.
				this.MapView.Map.TargetCenter = new Location(offlineTileLayer.Center.Y, offlineTileLayer.Center.X);
			}
			return false;
		}

		/// <summary>
		/// Returns the highest metadata ZIndex among tracked layers plus one. For example, indices
		/// 3 and 5 give 6. If none has one, Max of the empty nullable sequence is null, so it falls
		/// back to the layer count plus one: two tile layers and one image give 4.
		/// </summary>
		private int GetTopZIndex() {
			IEnumerable<int?> zIndices = this._offlineTileLayers.Keys.Select(x => x.MetaData?.ZIndex);
			IEnumerable<int?> imageIndices = this._offlineImageLayers.Keys.Select(x => x.MetaData?.ZIndex);

			var max = zIndices.Concat(imageIndices).Where(x => x is not null).Max();

			return (max ?? this._offlineTileLayers.Count + this._offlineImageLayers.Count) + 1;
		}

		private GeographicBoundingBox GetViewportBounds() {
			// Converts the map's whole pixel area into its geographic extent.
			var windowExtent = this.MapView.Map.ViewRectToBoundingBox(new Rect(0, 0, this.MapView.Map.ActualWidth, this.MapView.Map.ActualHeight));
			GeographicBoundingBox viewportBounds = new GeographicBoundingBox(
				windowExtent.South,
				windowExtent.West,
				windowExtent.North,
				windowExtent.East
			);
			return viewportBounds;
		}

		/// <summary>
		/// When the pop-up is attached, it slides in from the right edge over 300 ms. Centring is
		/// deferred while the map is loading.
		/// </summary>
		private void ShowSelectedRecordPopup(RecordScreenGeometry selected) {
			if (this._recordPopup == null) {
				App.Logger.LogDebug("Constructing record pop-up panel");
				this._recordPopup = new RecordGeometryPopUpView {
					DataContext = selected,
					RenderTransform = new TranslateTransform(),
					RenderTransformOrigin = new Point(0.5, 0.5)
				};
			}

			this._recordPopup.DataContext = selected;
			if (this._recordPopup.Parent == null) {
				App.Logger.LogDebug("Adding record pop-up panel to view");
				this.MainGrid.Children.Add(this._recordPopup);
				if (this._recordPopup.RenderTransform is TranslateTransform translate) {
					translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(this.ActualWidth, 0.0, new Duration(TimeSpan.FromMilliseconds(300))));
				}
			}

			if (!this.ViewModel.Map.IsLoading) {
				this.CenterSelected(selected);
			}
		}

		/// <summary>
		/// Detaches both handlers from a disposed option so this view no longer responds to it.
		/// </summary>
		private void OnLayerOptionDisposed(object sender, EventArgs e) {
			if (sender is OfflineLayerOption layerOption) {
				layerOption.ZoomToBounds -= this.OnLayerZoomToBoundsRequested;
				layerOption.Disposed -= this.OnLayerOptionDisposed;
			}
		}

		/// <summary>
		/// Prefers the layer's offset bounds and falls back to the tracked tile layer's own bounds;
		/// image-only layers without offset bounds do nothing.
		/// </summary>
		private void OnLayerZoomToBoundsRequested(object sender, EventArgs e) {
			if (sender is OfflineLayerOption layerOption) {
				var bounds = layerOption.Layer.GetOffsetBounds();
				if (bounds != null) {
					this.MapView.ZoomToBounds(new BoundingBox(bounds.South, bounds.East, bounds.North, bounds.West), true);
					return;
				}
				if (this._offlineTileLayers.TryGetValue(layerOption.Layer, out MBTileLayer tileLayer)) {
					this.MapView.ZoomToBounds(tileLayer.Bounds, true);
				}
			}
		}

		/// <summary>
		/// The handlers go through WeakEventManager, so the view model does not keep this view
		/// alive. It then shows every currently selected layer with no old list.
		/// </summary>
		private async void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (this.DataContext != null) {
				this.Visibility = Visibility.Visible;
			}

			if (this.ViewModel != null) {
				WeakEventManager<EditableMapViewModel, PropertyChangedEventArgs>.AddHandler(this.ViewModel.Map, "PropertyChanged", this.OnMapViewModelPropertyChanged);
				WeakEventManager<ObservableCollection<OfflineLayerOption>, NotifyCollectionChangedEventArgs>.AddHandler(this.ViewModel.Map.SelectedOfflineLayers, "CollectionChanged", this.OnOfflineLayerCollectionChanged);
				WeakEventManager<EditableMapViewModel, HandledAsyncEventArgs>.AddHandler(this.ViewModel.Map, "ShowDownloadOptionsRequested", this.OnShowDownloadOptions);
				WeakEventManager<IMapLayerService, OfflineLayerUpdatedEventArgs>.AddHandler(this.ViewModel.Map.Layers, "OfflineLayerUpdated", this.OnTileNeedsUpdate);
			}

			await this.InvalidateOfflineLayers(this.ViewModel?.Map?.SelectedOfflineLayers?.ToArray(), null);
		}

		private void OnTileNeedsUpdate(object? sender, OfflineLayerUpdatedEventArgs e) {
			var updatedLayer = e.Layer;
			// Redraws only if the updated layer is currently shown as a tile layer; FirstOrDefault
			// yields a null Value otherwise.
			KeyValuePair<OfflineLayer, MBTileLayer> offlineLayerVisible = this._offlineTileLayers.FirstOrDefault(x => x.Key == updatedLayer);
			if (offlineLayerVisible.Value is not null) {
				offlineLayerVisible.Value.RedrawTiles();
			}
		}

		/// <summary>
		/// Both branches are marshalled onto the UI thread. On a location update while the active
		/// feature is recording, the map recentres on GPS only if the pin is off-screen.
		/// </summary>
		private void OnMapViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
			if (e.PropertyName == "CurrentLocation") {
				System.Mvvm.Current.BeginInvokeOnUI(() => {
					if (this.ViewModel.Map.ActiveMapFeature != null) {
						var isRecording = this.ViewModel.Map.ActiveMapFeature.GetIsRecording();
						if (isRecording == true) {
							System.Mvvm.Current.BeginInvokeOnUI(() => {
								if (!this.MapView.IsOnScreen(this.MapView.CurrentLocationPin)) {
									this.MapView.CenterOnGps();
								}
							});
						}
					}
				});
			}

			if (e.PropertyName == "SelectedRecord") {
				System.Mvvm.Current.BeginInvokeOnUI(() => {
					if (this.ViewModel.Map.SelectedRecord == null) {
						this.HideSelectedRecordPopup();
					} else {
						this.ShowSelectedRecordPopup(this.ViewModel.Map.SelectedRecord);
					}
				});
			}
		}

		/// <summary>
		/// On Reset the event carries no item lists, so everything shown is treated as removed and
		/// the sender's full contents as added.
		/// </summary>
		private async void OnOfflineLayerCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
			IList<OfflineLayerOption> newLayers = e.NewItems?.OfType<OfflineLayerOption>().ToArray();
			IList<OfflineLayerOption> oldLayers = e.OldItems?.OfType<OfflineLayerOption>().ToArray();
			if (e.Action == NotifyCollectionChangedAction.Reset) {
				oldLayers = this._shownLayerOptions.ToArray();
				newLayers = (sender as IEnumerable<OfflineLayerOption>)?.ToArray();
			}
			// Synchronize ZIndex
			await this.Dispatcher.InvokeAsync(async () => await this.InvalidateOfflineLayers(
				newLayers,
				oldLayers
			));
		}

		/// <summary>
		/// While a record is selected, this handles the zoom itself. It fits the bounds to the
		/// width left beside the pop-up and only moves if that differs from the current zoom by
		/// more than 0.25. A zero-width (point) bounds with a fit zoom of 5 or less, while the
		/// current zoom is below 17.75, is raised to 17.75. Zooms of 5 or less are otherwise not
		/// applied. Afterwards the record is centred beside the pop-up.
		/// </summary>
		private async void OnPreviewZoomToBounds(object sender, ZoomToBoundsEventArgs e) {
			if (this.ViewModel?.Map.SelectedRecord != null) {
				if (this.MapView.Map.MapProjection.BoundingBoxToMap(e.Bounds) is Rect boundsRect) {
					double availableRenderWidth = this.ActualWidth - (this._recordPopup?.PopupContentBorder.ActualWidth ?? 0);
					var zoom = this.MapView.ComputeZoom(boundsRect, new Size(availableRenderWidth, this.MapView.ActualHeight));
					e.Handled = true;

					if (Math.Abs(zoom - this.MapView.Map.ZoomLevel) > 0.25) {
						if (zoom <= 5 && Math.Abs(e.Bounds.Width) < double.Epsilon && this.MapView.Map.ZoomLevel < 17.75) {
							zoom = 17.75;
						}
						if (zoom > 5) {
							this.MapView.Map.TargetCenter = new Location((e.Bounds.North + e.Bounds.South) / 2, (e.Bounds.East + e.Bounds.West) / 2);
							this.MapView.Map.TargetZoomLevel = zoom;

							// this doesn't seem to work
							var stopWatch = Stopwatch.StartNew();
							// Polls every 50 ms and gives up after 500 ms.
							while (!this.MapView.Map.ZoomLevel.Equals(zoom)) {
								if (stopWatch.ElapsedMilliseconds > 500) {
									break;
								}
								await Task.Delay(50);
							}

						}

					}
					this.CenterSelected(this.ViewModel.Map.SelectedRecord);
				}
			}
		}

		private async void OnShowDownloadOptions(object sender, HandledAsyncEventArgs e) {
			// Set before the first await so the raiser sees the request as handled.
			e.Handled = true;

			await e.HandleAsync(async () => {
				await this.Dispatcher.InvokeAsync(() => {
					if (this._downloadOverlay == null) {
						this._downloadOverlay = new MapDownloadOverlayView();
						// Hidden-state changes of the overlay toggle the view model's add button.
						this._downloadOverlay.SetParentMap(this);

						this._downloadOverlay.IsVisibleChanged += this.OnDownloadOverlayVisibiltyChanged;
					}
					this._downloadOverlay.Visibility = Visibility.Visible;
				});
			}).ConfigureAwait(false);
		}

		private void OnDownloadOverlayVisibiltyChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (this.ViewModel != null) {
				// The add button shows whenever the overlay is absent or not visible.
				this.ViewModel.ShowAddButton = this._downloadOverlay?.IsVisible != true;
			}
		}
	}
}
