/*
 * Builds, in code, the cell template for the downloaded geoids list. The constructor loads the
 * XAML first, then defines a colour lookup over page and application resources. It then assigns a
 * template whose cells show a group's title and description beside a location-filter checkbox. The
 * checkbox is tied to the page's view model and is shown only for the online group.
 */
using Galsanex.Data.Geoids;
using Galsanex.Extensions;
using Galsanex.Services.Interfaces;
using Galsanex.Services.Locations;
using Galsanex.ViewModel.Configuration;
using Galsanex.Views.Controls;
using Galsanex.Views.Data;
using Galsanex.Views.Effects;

using GroupModel = Galsanex.Views.Data.BindableGroup<Galsanex.Data.Geoids.GeoidsGroup, Galsanex.Data.Geoids.GeoidsKey>;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using Map = Xamarin.Forms.Maps.Map;
using AsyncAwaitBestPractices;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Galsanex.Views.Configuration
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManageGeoidsPage : ContentPage
	{
		#region Initialization

		public ManageGeoidsPage()
		{
			// Must come first: Resources, _downloadedGeoidsListView and PageManageGeoids are only
			// populated once the XAML has loaded.
			InitializeComponent();

			var resourceDictionary = Resources;

			// Page resources win over application resources; if neither holds the key,
			// Color.Default is returned.
			Color FindColor(string key) =>
				resourceDictionary.TryGetValue(key, out var value) || Application.Current?.Resources.TryGetValue(key, out value) == true
					? (Color)value
					: Color.Default;

			 // The factory runs once per cell created, so each cell gets its own grid and labels.
			 var dataTemplate = new DataTemplate(() =>
			{
				// The left star column stacks title and description in the two rows, and the auto
				// column holds the checkbox.
				var grid = new Grid
				{
					VerticalOptions = LayoutOptions.Start,
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = GridLength.Star },
						new ColumnDefinition { Width = GridLength.Auto }
					},
					RowDefinitions =
					{
						new RowDefinition { Height = GridLength.Star },
						new RowDefinition { Height = GridLength.Star }
					},
					Padding = new Thickness(16, 8)
				};

				grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, FindColor("LightSurfaceAlternateColor"), FindColor("DarkSurfaceAlternateColor"));

				var titleLabel = new Label();
				Grid.SetRow(titleLabel, 0);
				Grid.SetColumn(titleLabel, 0);
				titleLabel.SetBinding(Label.TextProperty, nameof(GeoidsGroup.Title));
				grid.Children.Add(titleLabel);

				var descriptionLabel = new Label();
				Grid.SetRow(descriptionLabel, 1);
				Grid.SetColumn(descriptionLabel, 0);
				descriptionLabel.SetBinding(Label.TextProperty, nameof(GeoidsGroup.Description));
				descriptionLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, descriptionLabel);
				grid.Children.Add(descriptionLabel);

				var fastModeCheckboxView = new CheckBoxView();
				Grid.SetRow(fastModeCheckboxView, 0);
				Grid.SetRowSpan(fastModeCheckboxView, 2);
				Grid.SetColumn(fastModeCheckboxView, 1);

				// The explicit source points past the cell's group binding context to the page, so
				// every cell toggles one shared view-model setting.
				fastModeCheckboxView.SetBinding(CheckBoxView.IsCheckedProperty, new Binding("ViewModel.FilterOnlineGeoidsByCurrentLocation", source: PageManageGeoids));
				fastModeCheckboxView.SetBinding(IsVisibleProperty, nameof(GeoidsGroup.IsOnlineGeoids));
				var label = new Label { Text = "Filter by current location", VerticalOptions = LayoutOptions.Center };
				label.FontSize = Device.GetNamedSize(NamedSize.Micro, label);

				fastModeCheckboxView.Content = label;

				grid.Children.Add(fastModeCheckboxView);

				// The fixed height of 60 sizes the row for the two stacked labels.
				return new ViewCell { View = grid, Height = 60 };
			});

			_downloadedGeoidsListView.ItemTemplate = dataTemplate;
		}

		#endregion
	}
}
