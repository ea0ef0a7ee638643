/*
 * The map's touches, taps, clicks and viewport changes reach the workspace map view model through
 * this code-behind. A touch goes to one of three handlers, checked in order: the measure session's
 * freehand path if its path tool is active, then rectangle selection if multi-select and rectangle
 * selection are both on, then vertex dragging. Taps on shapes and clusters run their click
 * commands, viewport changes pass the bounds and zoom on, and map clicks add measure points.
 * Between events the view keeps only a rectangle's start corner and one vertex-drag behavior. A
 * nested template builds the feature buttons in code.
 */
using System.Collections.Generic;
using System.Linq;
using AsyncAwaitBestPractices;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Map.GeometrySelectionTools;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Controls;
using Galsanex.Views.Converters;

namespace Galsanex.Views.Map
{
	/// <summary>
	/// A map view for the active workspace.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WorkspaceMapView : ContentView
	{
		/// <summary>
		/// A single instance is reused by every touch that falls through to vertex dragging.
		/// </summary>
		private readonly DragVertexBehavior _dragVertex = new();

		public WorkspaceMapView()
		{
			InitializeComponent();
			// Each item in the feature button layout gets a button built by LoadDataTemplate,
			// because DataTemplate calls that factory once per item.
			BindableLayout.SetItemTemplate(FeatureButtons, new DataTemplate(new FeatureButtonTemplate().LoadDataTemplate));
		}

		/// <summary>
		/// Start corner of a rectangle drag, set on Start and cleared once an End uses it; while it
		/// is null, an End selects nothing.
		/// </summary>
		private Xamarin.Forms.Maps.Position? _selectionStart;

		/// <summary>
		/// The map's touches trace the measure tool's path while it is the active tool, draw the selection
		/// rectangle while that tool is on, and otherwise go to the active feature, whose captured points they drag.
		/// </summary>
		private void OnMapTouched(object sender, MapTouchEventArgs e)
		{
			var vm = BindingContext as WorkspaceMapViewModel;
			// Longitude is X and latitude is Y, the same order the rectangle corners use below.
			var point = new GARRINIX.Geometry.Point2D(e.TouchPosition.Longitude, e.TouchPosition.Latitude);
			if (vm?.Map.MeasureSession is { IsPathToolActive: true } session)
			{
				if (e.MotionType == TouchMotionType.Start)
				{
					session.BeginFreehand();
				}
				// FeatureDetect motions are left out of the path, while Start, End and every other
				// motion append their position.
				if (e.MotionType != TouchMotionType.FeatureDetect)
				{
					session.AppendFreehandPoint(point);
				}
				if (e.MotionType == TouchMotionType.End)
				{
					session.EndFreehand();
				}
				// The touch counts as consumed, and the return keeps it from the rectangle and
				// vertex-drag branches.
				e.Handled = true;
				return;
			}

			if (vm?.Map is { IsMultiSelectMode: true, IsRectangleSelectionEnabled: true } map)
			{
				if (e.MotionType == TouchMotionType.Start)
				{
					// For example, a drag from longitude 10, latitude 5 released at 8, 7 gives the
					// corners (8, 5) and (10, 7) below.
					_selectionStart = e.TouchPosition;
				}
				else if (e.MotionType == TouchMotionType.End && _selectionStart is { } start)
				{
					// The corners in either drag direction, as the desktop's rectangle takes them.
					map.SelectWithin(new MapRectangleGeometrySelection(
						new GARRINIX.Geometry.Point2D(System.Math.Min(start.Longitude, point.X), System.Math.Min(start.Latitude, point.Y)),
						new GARRINIX.Geometry.Point2D(System.Math.Max(start.Longitude, point.X), System.Math.Max(start.Latitude, point.Y))), true);
					_selectionStart = null;
				}
				e.Handled = true;
				return;
			}

			// Any other touch goes to the vertex-drag behavior, with vm passed as is even when
			// there is no view model.
			_dragVertex.TryPerformVertexDrag(e, vm);
		}

		/// <summary>
		/// A tapped shape runs its click command; a record it selects on the map opens in the map's record sheet.
		/// </summary>
		private async void OnGeometryTapped(object sender, GeometryTappedEventArgs e)
		{
			// The command runs first, so the check below sees the selection as this tap left it.
			await e.Geometry.ClickCommand!.ExecuteAsync(null);
			// The sheet opens only when the tapped shape is a record and is now the map's selected
			// record. A tap that clears the selection or selects something else opens nothing.
			if (e.Geometry is RecordScreenGeometry record && BindingContext is WorkspaceMapViewModel vm && vm.Map.SelectedRecord == record)
			{
				await new RecordDetailsSheetMessage(record).Show();
			}
		}

		/// <summary>
		/// Shapes tapped together are taken as a cluster's items: the cluster marker's click selects them.
		/// </summary>
		private void OnClusterTapped(object sender, ClusterTappedEventArgs e)
		{
			if (BindingContext is WorkspaceMapViewModel vm)
			{
				var items = e.Geometries.ToList();
				// The marker view model is created only to run its click command, placed at the
				// first item's label point. Since the handler is synchronous, the command is
				// fire-and-forget.
				new ClusterMarkerViewModel(vm.Map, items[0].GetLabelPoint()) { ClusterItems = items }.ClickCommand!.ExecuteAsync(null).SafeFireAndForget();
			}
		}

		/// <summary>
		/// The bounds the renderer reports go to the map view model, which searches, labels and clusters within them.
		/// </summary>
		private void OnViewportChanged(object sender, System.EventArgs e)
		{
			// Bounds are passed on only when the renderer has set them and the sender is a
			// SmartMap.
			if (BindingContext is WorkspaceMapViewModel vm && sender is SmartMap { ViewportBounds: { } bounds } map)
			{
				// The order is south, west, north, east, then the current zoom level.
				vm.Map.UpdateViewPort(bounds.South, bounds.West, bounds.North, bounds.East, map.ZoomLevel);
			}
		}

		/// <summary>
		/// A tap on the map, while a measurement is engaged, is the measure tool's next point.
		/// </summary>
		private void OnMapClicked(object sender, Xamarin.Forms.Maps.MapClickedEventArgs e)
		{
			// Clicks add a point only while a measurement is engaged; otherwise this handler
			// ignores them.
			if (BindingContext is WorkspaceMapViewModel { Map.MeasureSession: { IsEngaged: true } session })
			{
				session.AddPoint(new GARRINIX.Geometry.Point2D(e.Position.Longitude, e.Position.Latitude));
			}
		}

		private sealed partial class FeatureButtonTemplate
		{
			#region Internal Methods

			/// <summary>
			/// Builds one feature button: an icon above a small label in a stack, wrapped in a
			/// borderless ContentButton whose command, enabled state and visibility bind to the
			/// item.
			/// </summary>
			internal object LoadDataTemplate()
			{
				var iconView = new AppIconView
				{
					StyleId = "IconView",
					Margin = new Thickness(4,4,4,0),
					IconSize = new OnPlatform<double>
					{
						Platforms =
						{
							new On{Platform = new List<string>{Device.iOS}, Value = 24d},
							new On{Platform = new List<string>{Device.Android}, Value = 20d},
						},
					},
					HorizontalOptions = LayoutOptions.Center,
				};
				iconView.SetBinding(AppIconView.IconProperty, new Binding("Icon"));
				// The colour comes from the active map feature on the nearest ancestor
				// WorkspaceMapViewModel, passed through ContrastColorConverter, not from the item.
				iconView.SetBinding(AppIconView.IconColorProperty, new Binding("Map.ActiveMapFeature.Color",
					converter: new ContrastColorConverter(),
					source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(WorkspaceMapViewModel))));

				var label = new Label
				{
					Margin = new Thickness(4,0,4,4),
					FontSize = 11,
					HorizontalOptions = LayoutOptions.Center,
				};
				label.SetBinding(Label.TextProperty, new Binding("Text"));
				label.SetBinding(Label.TextColorProperty, new Binding("Map.ActiveMapFeature.Color",
					converter: new ContrastColorConverter(),
					source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(WorkspaceMapViewModel))));

				var button = new ContentButton
				{
					Margin = 0,
					Padding = 0,
					BackgroundColor = Color.Transparent,
					ShowBorder = false,
					WidthRequest = 100,
					Style = new Style(typeof(ContentButton))
					{
						Triggers =
					{
						new DataTrigger(typeof(ContentButton))
						{
							// The two triggers show a disabled button at half opacity and an
							// enabled one at full opacity; the string values are matched against
							// the bound boolean.
							Binding = new Binding("IsEnabled"),
							Value = "False",
							Setters =
							{
								new Setter{Property = VisualElement.OpacityProperty, Value = 0.5}
							}
						},
						new DataTrigger(typeof(ContentButton))
						{
							Binding = new Binding("IsEnabled"),
							Value = "True",
							Setters =
							{
								new Setter{Property = VisualElement.OpacityProperty, Value = 1d}
							}
						}
					}
					},
					Content = new StackLayout
					{
						Margin = 0,
						Padding = 2,
						MinimumWidthRequest = 100,
						Spacing = 0,
						VerticalOptions = LayoutOptions.Center,
						Style = new Style(typeof(StackLayout))
						{
							Triggers =
						{
							new DataTrigger(typeof(StackLayout))
							{
								// A selected item gets a translucent dark background, and
								// otherwise the transparent default setter applies.
								Binding = new Binding("IsSelected"),
								Value = "True",
								Setters =
								{
									new Setter {Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#8F000000")}
								}
							}
						},
							Setters =
						{
							new Setter {Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent}
						}
						},
						Children =
					{
						iconView,
						label
					}
					},
				};
				button.SetBinding(TouchButton.CommandProperty, new Binding("SelectCommand"));
				button.SetBinding(TouchButton.IsEnabledProperty, new Binding("IsEnabled"));
				button.SetBinding(TouchButton.IsVisibleProperty, new Binding("IsVisible"));

				// A name scope on the button registers the icon view under IconView, so it can be
				// found by that name within this button.
				var nameScope = new NameScope();
				NameScope.SetNameScope(button, nameScope);
				((INameScope)nameScope).RegisterName("IconView", iconView);

				return button;
			}

			#endregion Internal Methods
		}
	}
}
