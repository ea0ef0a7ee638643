using System.Collections.Generic;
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
		private readonly DragVertexBehavior _dragVertex = new();

		public WorkspaceMapView()
		{
			InitializeComponent();
			BindableLayout.SetItemTemplate(FeatureButtons, new DataTemplate(new FeatureButtonTemplate().LoadDataTemplate));
		}

		/// <summary>
		/// The map's touches go to the active feature, whose captured points they drag.
		/// </summary>
		private void OnMapTouched(object sender, MapTouchEventArgs e) =>
			_dragVertex.TryPerformVertexDrag(e, BindingContext as WorkspaceMapViewModel);

		/// <summary>
		/// A tap on the map, while a measurement is engaged, is the measure tool's next point.
		/// </summary>
		private void OnMapClicked(object sender, Xamarin.Forms.Maps.MapClickedEventArgs e)
		{
			if (BindingContext is WorkspaceMapViewModel { Map.MeasureSession: { IsEngaged: true } session })
			{
				session.AddPoint(new GARRINIX.Geometry.Point2D(e.Position.Longitude, e.Position.Latitude));
			}
		}

		private sealed partial class FeatureButtonTemplate
		{
			#region Internal Methods

			/// <summary>
			/// Builds one feature button for the row; each call returns a new control tree, so no
			/// view instance is shared between items.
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
				// The colour comes from the nearest ancestor whose binding context is a
				// WorkspaceMapViewModel, not from the item, so every button follows the active
				// feature's colour.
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
							// Both enabled states are set explicitly, so opacity returns to 1 once
							// the item is enabled again.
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
								// With no selection trigger active, the style setter keeps the
								// background transparent; a selected item gets the darker overlay.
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
				// CommandProperty and the other properties below are declared on TouchButton, so
				// ContentButton inherits them there.
				button.SetBinding(TouchButton.CommandProperty, new Binding("SelectCommand"));
				button.SetBinding(TouchButton.IsEnabledProperty, new Binding("IsEnabled"));
				button.SetBinding(TouchButton.IsVisibleProperty, new Binding("IsVisible"));

				// The name scope registered here lets the "IconView" name be looked up inside this
				// button instance on its own.
				var nameScope = new NameScope();
				NameScope.SetNameScope(button, nameScope);
				((INameScope)nameScope).RegisterName("IconView", iconView);

				return button;
			}

			#endregion Internal Methods
		}
	}
}
