/*
 * Builds in code the editor for a pick list's values: a vertical stack bound to a Values
 * collection, where each item appears as a horizontal row with a text entry, a remove button and
 * an add button. The row factory is handed to a DataTemplate, so each row binds to its own item.
 */
using Galsanex.Model;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        private static object CreatePickListValuesLayout()
        {
            var valuesLayout = new StackLayout();
            valuesLayout.SetBinding(BindableLayout.ItemsSourceProperty, "Values");
            // BindableLayout calls this factory once per item in Values, giving each row fresh
            // controls whose bindings resolve against that item.
            valuesLayout.SetValue(BindableLayout.ItemTemplateProperty, new DataTemplate(CreatePickListItemLayout));
            return valuesLayout;
        }

        private static object CreatePickListItemLayout()
        {
            var itemLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };

            var valueEntry = new EntryView
            {
                Margin = new Thickness(0, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            valueEntry.SetValue(EntryView.FontSizeProperty, 16d);
            valueEntry.SetBinding(EntryView.TextProperty, "DisplayValue");
            itemLayout.Children.Add(valueEntry);

            var removeButton = new IconButton
            {
                HeightRequest = 40,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 40
            };
            // The binding path is resolved on the row's item, so each row's buttons invoke that
            // item's RemoveItemCommand and AddItemCommand.
            removeButton.SetBinding(TouchButton.CommandProperty, "RemoveItemCommand");
            // A radius of 20 is half the 40 width and height, so the button draws as a circle.
            removeButton.SetValue(TouchButton.CornerRadiusProperty, 20d);
            removeButton.SetValue(IconButton.IconProperty, AppIcon.Remove);
            itemLayout.Children.Add(removeButton);

            var addButton = new IconButton
            {
                HeightRequest = 40,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 40
            };
            addButton.SetBinding(TouchButton.CommandProperty, "AddItemCommand");
            addButton.SetValue(TouchButton.CornerRadiusProperty, 20d);
            addButton.SetValue(IconButton.IconProperty, AppIcon.Add);
            itemLayout.Children.Add(addButton);

            return itemLayout;
        }
    }
}
