/*
 * Builds the editing view for a selectable list in code: a horizontal row holding a text entry and
 * a round 40×40 add button, stacked above a wrapping flex layout that shows each list item as a
 * rounded chip. The entry text, the add command and the items source are all bound by name to the
 * same BindingContext. The add button also raises IconButton_Clicked in addition to its bound
 * command.
 */
using Galsanex.Model;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	public partial class EditRecordTypeTraitControls : ContentView
	{
		/// <summary>
		/// Expects a BindingContext exposing the SelectableListConfigurationControl member names.
		/// Bindings are by name only, so renaming those members breaks them without a compile
		/// error.
		/// </summary>
		/// <summary>
		/// One item of the select list: a chip with the item's text.
		/// </summary>
		private object CreateSelectListItemTemplate()
		{
			var label = new Label { MaxLines = 1, VerticalOptions = LayoutOptions.Center };
			// The chip's BindingContext is the list item, not the control, so this binds to the
			// item's Text.
			label.SetBinding(Label.TextProperty, nameof(Galsanex.ViewModel.SelectListItemViewModel.Text));
			return new Frame { Margin = new Thickness(0, 2, 3, 2), Padding = new Thickness(10, 4), CornerRadius = 16f, HasShadow = false, Content = label };
		}

		private View CreateSelectableListConfigurationView()
		{
			var addEntry = new EntryView();
			addEntry.SetValue(View.MarginProperty, new Thickness(0d, 8d));
			addEntry.SetValue(EntryView.FontSizeProperty, 16d);
			addEntry.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
			addEntry.SetValue(EntryView.PlaceholderProperty, "New item");
			addEntry.SetBinding(EntryView.TextProperty, nameof(SelectableListConfigurationControl.AddText));

			var addButton = new IconButton();
			addButton.SetBinding(TouchButton.CommandProperty, nameof(SelectableListConfigurationControl.AddCommand));
			// This handler is attached alongside the bound AddCommand, so a tap raises Clicked and
			// also reaches the command.
			addButton.Clicked += IconButton_Clicked;
			addButton.SetValue(TouchButton.CornerRadiusProperty, 20d);
			addButton.SetValue(VisualElement.HeightRequestProperty, 40d);
			addButton.SetValue(IconButton.IconProperty, AppIcon.Add);
			addButton.SetValue(View.VerticalOptionsProperty, LayoutOptions.End);
			addButton.SetValue(View.MarginProperty, new Thickness(0d, 0d, 0d, 11d));
			addButton.SetValue(VisualElement.WidthRequestProperty, 40d);

			var addRow = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Horizontal
			};
			addRow.Children.Add(addEntry);
			addRow.Children.Add(addButton);

			// Wrapping moves chips that do not fit onto the next line instead of clipping them.
			var itemsLayout = new FlexLayout
			{
				Wrap = FlexWrap.Wrap
			};
			itemsLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(SelectableListConfigurationControl.ListItems));
			// The factory overload calls CreateSelectListItemTemplate once per item, so each chip
			// gets its own Label and Frame.
			BindableLayout.SetItemTemplate(itemsLayout, new DataTemplate(CreateSelectListItemTemplate));

			var container = new StackLayout();
			container.Children.Add(addRow);
			container.Children.Add(itemsLayout);
			return container;
		}
	}
}
