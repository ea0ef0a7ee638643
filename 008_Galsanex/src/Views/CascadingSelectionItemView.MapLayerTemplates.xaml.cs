/*
 * Builds the data templates for cascading selection rows in code instead of XAML. The map layer
 * template is a two-column grid whose columns come from the same helper, one for the "Labels"
 * check and one for the "Visible" check. Each column binds to a different item property. A spacer
 * template gives rows a fixed-height blank placeholder.
 */
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	[XamlFilePath("Views\\CascadingSelectionItemView.xaml")]
	public partial class CascadingSelectionItemView : ContentView
	{
		public CascadingSelectionItemView ()
		{
			InitializeComponent ();
		}

		internal static DataTemplate CreateMapLayerTemplate ()
		{
			// The factory runs once per realized item, so each row gets its own grid and controls.
			return new DataTemplate (() =>
			{
				var grid = new Grid ();
				grid.ColumnDefinitions.Add (new ColumnDefinition ());
				grid.ColumnDefinitions.Add (new ColumnDefinition ());

				var labelsColumn = CreateCheckColumn ("Labels", "ShowLabels");
				Grid.SetColumn (labelsColumn, 0);
				grid.Children.Add (labelsColumn);

				var visibleColumn = CreateCheckColumn ("Visible", "IsSelected");
				Grid.SetColumn (visibleColumn, 1);
				grid.Children.Add (visibleColumn);

				return grid;
			});
		}

		internal static DataTemplate CreateSpacerTemplate ()
		{
			return new DataTemplate (() => new BoxView { HeightRequest = 36d });
		}

		/// <summary>
		/// The caption is the header text, and checkedPath names the item property that the check
		/// box's checked state binds to.
		/// </summary>
		static StackLayout CreateCheckColumn (string caption, string checkedPath)
		{
			var column = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Spacing = 0d,
				VerticalOptions = LayoutOptions.Center
			};

			var header = new Label
			{
				FontSize = Device.GetNamedSize (NamedSize.Micro, typeof (Label)),
				HorizontalTextAlignment = TextAlignment.Start,
				IsVisible = false,
				Text = caption,
				VerticalOptions = LayoutOptions.Center
			};
			// The header shows only when the item's Level matches "0", so only top-level rows
			// carry column captions.
			var topLevelTrigger = new DataTrigger (typeof (Label))
			{
				Binding = new Binding ("Level"),
				Value = "0"
			};
			topLevelTrigger.Setters.Add (new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
			header.Triggers.Add (topLevelTrigger);
			column.Children.Add (header);

			var checkBox = new CheckBoxView
			{
				HorizontalOptions = LayoutOptions.Center
			};
			// Non-selectable items hide the check box, which leaves the header as the only
			// possibly visible child.
			checkBox.SetBinding (VisualElement.IsVisibleProperty, new Binding ("IsSelectable"));
			checkBox.SetBinding (CheckBoxView.IsCheckedProperty, new Binding (checkedPath));
			column.Children.Add (checkBox);

			return column;
		}
	}
}
