/*
 * Builds in code the chip that shows the selected record: a grid that is visible only while
 * HasSelected is true, holding a themed, rounded button with the record's icon and name. A close
 * icon sits over the button's right end, and tapping the chip runs ClearSelectedCommand.
 */
using Galsanex.Model;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views
{
	public partial class CreateFilterView : ContentView
	{
		object LoadDataTemplate()
		{
			// Create an instance of the root object.
			var rootGrid = new Grid {
				Margin = new Thickness(6d, 0d),
				Padding = new Thickness(0d, 0d, 0d, 6d),
				HeightRequest = 30d
			};

			// Set the binding for its IsVisible property.
			rootGrid.SetBinding(VisualElement.IsVisibleProperty, "HasSelected");

			var selectedButton = new IconButton();
			// The 30 right padding leaves room for the 24-wide close icon and its 2 margin, so the
			// label never runs under it.
			selectedButton.SetValue(TouchButton.PaddingProperty, new Thickness(10d, 5d, 30d, 5d));

			// Set the theme colors for its BackgroundColor property.
			selectedButton.SetAppThemeColor(TouchButton.BackgroundColorProperty,
				(Color)Application.Current.Resources["LightSurfaceAlternateColor"],
				(Color)Application.Current.Resources["DarkSurfaceAlternateColor"]);

			// Set the theme colors for its BorderColor property.
			selectedButton.SetAppThemeColor(TouchButton.BorderColorProperty,
				(Color)Application.Current.Resources["LightSurfaceColor"],
				(Color)Application.Current.Resources["DarkSurfaceColor"]);

			selectedButton.SetBinding(TouchButton.CommandProperty, "ClearSelectedCommand");
			// A radius of 15 is half the 30 height, which gives fully rounded ends.
			selectedButton.SetValue(TouchButton.CornerRadiusProperty, 15d);
			selectedButton.SetValue(VisualElement.HeightRequestProperty, 30d);
			selectedButton.SetBinding(IconButton.IconProperty, "SelectedRecord.Icon");
			// The icon colour binds to the inherited context's Color, not to SelectedRecord.
			selectedButton.SetBinding(IconButton.IconColorProperty, "Color");
			selectedButton.SetValue(IconButton.IconSizeProperty, 16d);
			selectedButton.SetBinding(LabelButton.LabelTextProperty, "SelectedRecord.RecordName");
			selectedButton.SetValue(TouchButton.ShowBorderProperty, true);
			selectedButton.SetValue(TouchButton.ShowShadowProperty, true);
			rootGrid.Children.Add(selectedButton);

			// Both children share the grid's single cell, so this icon overlays the button.
			// InputTransparent lets taps fall through to the button's clear command.
			var clearIcon = new AppIconView {
				Margin = new Thickness(0d, 0d, 2d, 0d),
				HeightRequest = 11d,
				HorizontalOptions = LayoutOptions.End,
				InputTransparent = true,
				Opacity = 0.75d,
				VerticalOptions = LayoutOptions.Center,
				WidthRequest = 24d
			};
			clearIcon.SetValue(AppIconView.IconProperty, AppIcon.Close);
			clearIcon.SetValue(AppIconView.IconSizeProperty, 11d);
			rootGrid.Children.Add(clearIcon);
			return rootGrid;
		}
	}
}
