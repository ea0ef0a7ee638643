/*
 * Builds the geoid management page in code as a four-row grid: search entry, separator, grouped
 * ListView and a bottom bar with import and action buttons. The list's items and selection, and
 * the action button's label, icon and visibility, bind to the page itself, while commands and
 * search text bind through the inherited binding context. The DataTemplates call two loader
 * classes each time a header or cell is needed.
 */
namespace Galsanex.Views.Configuration;

using AsyncAwaitBestPractices.MVVM;
using Galsanex.Data.Geoids;
using Galsanex.Model;
using Galsanex.Views.Controls;
using Galsanex.Views.Converters;
using Galsanex.Views.Effects;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

public partial class ManageGeoidsPage : ContentPage {
	private ManageGeoidsPage PageManageGeoids;

	/// <summary>
	/// Builds the header of one geoid group: title and description, and for the online group the
	/// switch that filters its geoids by the current location.
	/// </summary>
	private sealed class GroupHeaderTemplateLoader
	{
		/// <summary>
		/// root must be assigned before the list first creates a header, because the filter switch
		/// binds to it.
		/// </summary>
		internal object[] parentValues;
		internal ManageGeoidsPage root;

		internal object LoadDataTemplate()
		{
			var titleLabel = new Label();
			titleLabel.SetBinding(Label.TextProperty, nameof(GeoidsGroup.Title));
			var descriptionLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
			descriptionLabel.SetBinding(Label.TextProperty, nameof(GeoidsGroup.Description));
			Grid.SetRow(descriptionLabel, 1);
			var filterCheckBox = new CheckBoxView { Content = new Label { Text = "Filter by current location", VerticalOptions = LayoutOptions.Center } };
			// Bound to the page rather than to the group, so every online group header toggles the
			// same view-model flag.
			filterCheckBox.SetBinding(CheckBoxView.IsCheckedProperty, new Binding("ViewModel.FilterOnlineGeoidsByCurrentLocation", source: root));
			filterCheckBox.SetBinding(VisualElement.IsVisibleProperty, nameof(GeoidsGroup.IsOnlineGeoids));
			Grid.SetColumn(filterCheckBox, 1);
			Grid.SetRowSpan(filterCheckBox, 2);
			var grid = new Grid
			{
				Padding = new Thickness(16, 8),
				ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
				RowDefinitions = { new RowDefinition { Height = GridLength.Star }, new RowDefinition { Height = GridLength.Star } },
				Children = { titleLabel, descriptionLabel, filterCheckBox }
			};
			return new ViewCell { View = grid, Height = 60 };
		}
	}

	/// <summary>
	/// Builds one geoid entry with the page's geoid template.
	/// </summary>
	private sealed class GeoidItemTemplateLoader
	{
		internal object[] parentValues;
		internal ManageGeoidsPage root;

		/// <summary>
		/// Each geoid cell is built by the page's own LoadDataTemplate.
		/// </summary>
		internal object LoadDataTemplate() => root.LoadDataTemplate();
	}


	/// <summary>
	/// Builds the page in code: search entry, separator, grouped geoid list (star row) and bottom
	/// action bar; resources must be added before use.
	/// </summary>
	private void InitializeComponent()
	{
		PageManageGeoids = this;
		if (StyleId == null) {
			StyleId = "PageManageGeoids";
		}
		Title = "Manage Installed Geoids";

		var appResources = Application.Current.Resources;

		Resources.Add("BytesToReadableFileSizeConverter", new BytesToReadableFileSizeConverter());

		var bottomBarButton = new Style(typeof(IconButton));
		bottomBarButton.Setters.Add(new Setter { Property = TouchButton.BackgroundColorProperty, Value = appResources["SecondaryColor"] });
		bottomBarButton.Setters.Add(new Setter { Property = TouchButton.CornerRadiusProperty, Value = 20d });
		bottomBarButton.Setters.Add(new Setter { Property = LabelButton.LabelFontSizeProperty, Value = 14d });
		bottomBarButton.Setters.Add(new Setter { Property = LabelButton.LabelTextColorProperty, Value = appResources["OnSecondaryColor"] });
		bottomBarButton.Setters.Add(new Setter { Property = IconButton.IconColorProperty, Value = appResources["OnSecondaryColor"] });
		bottomBarButton.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
		bottomBarButton.Setters.Add(new Setter { Property = TouchButton.ShowBorderProperty, Value = false });
		bottomBarButton.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 200d });
		Resources.Add("BottomBarButton", bottomBarButton);

		var layoutRoot = new Grid {
			RowSpacing = 0,
		};
		layoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		layoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		layoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
		layoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		var searchEntry = new EntryView();
		Grid.SetRow(searchEntry, 0);
		searchEntry.Margin = new Thickness(16, 0);
		searchEntry.SetValue(MaterialEntryEffect.StartIconProperty, MaterialEntryIcon.Search);
		searchEntry.SetBinding(EntryView.TextProperty, "SearchText");
		searchEntry.SetValue(EntryView.IsSpellCheckEnabledProperty, false);
		searchEntry.SetValue(EntryView.KeyboardProperty, Keyboard.Text);
		searchEntry.SetValue(EntryView.ClearButtonVisibilityProperty, ClearButtonVisibility.WhileEditing);
		searchEntry.SetValue(EntryView.PlaceholderProperty, "Search for a geoid");
		searchEntry.SetValue(EntryView.PaddingProperty, new Thickness(1));
		layoutRoot.Children.Add(searchEntry);

		var separator = new SeparatorView();
		Grid.SetRow(separator, 1);
		separator.SetValue(SeparatorView.OrientationProperty, SeparatorOrientation.Horizontal);
		layoutRoot.Children.Add(separator);

		var listBackground = new Grid();
		Grid.SetRow(listBackground, 2);
		listBackground.SetOnAppTheme(VisualElement.BackgroundColorProperty, appResources["LightSurfaceAlternateColor"], appResources["DarkSurfaceAlternateColor"]);

		var listContainer = new Grid();
		listContainer.SetOnAppTheme(VisualElement.BackgroundColorProperty, appResources["LightSurfaceColor"], appResources["DarkSurfaceColor"]);
		listContainer.SetValue(PositionAwareSafeAreaEffect.SafeAreaProperty, new SafeAreaTypeConverter().ConvertFromInvariantString("True,False"));

		var geoidsList = new ListView();
		geoidsList.SetBinding(ListView.ItemsSourceProperty, new Binding("AllGeoids", source: this));
		geoidsList.SetBinding(ListView.SelectedItemProperty, new Binding("SelectedGeoid", source: this));
		geoidsList.IsGroupingEnabled = true;
		geoidsList.BackgroundColor = Color.Transparent;
		geoidsList.GroupDisplayBinding = new Binding("Title");
		geoidsList.SeparatorVisibility = SeparatorVisibility.None;
		geoidsList.HasUnevenRows = true;

		var groupHeaderLoader = new GroupHeaderTemplateLoader();
		var groupHeaderTemplate = new DataTemplate(groupHeaderLoader.LoadDataTemplate);
		groupHeaderLoader.parentValues = new object[] { groupHeaderTemplate, geoidsList, listContainer, listBackground, layoutRoot, this };
		groupHeaderLoader.root = this;
		geoidsList.GroupHeaderTemplate = groupHeaderTemplate;

		var geoidItemLoader = new GeoidItemTemplateLoader();
		var geoidItemTemplate = new DataTemplate(geoidItemLoader.LoadDataTemplate);
		geoidItemLoader.parentValues = new object[] { geoidItemTemplate, geoidsList, listContainer, listBackground, layoutRoot, this };
		geoidItemLoader.root = this;
		geoidsList.ItemTemplate = geoidItemTemplate;

		listContainer.Children.Add(geoidsList);
		listBackground.Children.Add(listContainer);
		layoutRoot.Children.Add(listBackground);

		var bottomBar = new Frame();
		Grid.SetRow(bottomBar, 3);
		bottomBar.HorizontalOptions = LayoutOptions.Fill;
		bottomBar.Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(0, 0, 0, 12) : new Thickness(0);
		bottomBar.SetOnAppTheme(VisualElement.BackgroundColorProperty, appResources["LightSurfaceAlternateColor"], appResources["DarkSurfaceAlternateColor"]);

		var buttonBar = new FlexLayout {
			HeightRequest = 50,
			Direction = FlexDirection.Row,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center,
			JustifyContent = FlexJustify.SpaceEvenly,
			Padding = new Thickness(16, 8),
		};

		var importButton = new IconButton();
		importButton.Style = bottomBarButton;
		importButton.SetBinding(TouchButton.CommandProperty, "OpenGeoidFilePickerCommand");
		importButton.SetValue(LabelButton.LabelTextProperty, "Import from device");
		importButton.SetValue(LabelButton.LabelLineBreakModeProperty, LineBreakMode.TailTruncation);
		importButton.Margin = new Thickness(0, 0, 12, 0);
		importButton.SetValue(IconButton.IconProperty, AppIcon.Import);
		buttonBar.Children.Add(importButton);

		var actionButton = new IconButton();
		actionButton.Style = bottomBarButton;
		actionButton.SetBinding(TouchButton.CommandProperty, "ActionSelectedGeoidCommand");
		actionButton.SetBinding(LabelButton.LabelTextProperty, new Binding("ActionSelectedGeoidLabelText", source: this));
		actionButton.SetBinding(IconButton.IconProperty, new Binding("ActionSelectedGeoidIcon", source: this));
		actionButton.SetBinding(TouchButton.IsVisibleProperty, new Binding("SelectedGeoid", converter: new IsNotNullOrEmptyConverter(), source: this));
		actionButton.SetValue(LabelButton.LabelLineBreakModeProperty, LineBreakMode.TailTruncation);
		buttonBar.Children.Add(actionButton);

		bottomBar.Content = buttonBar;
		layoutRoot.Children.Add(bottomBar);

		Content = layoutRoot;
	}
}
