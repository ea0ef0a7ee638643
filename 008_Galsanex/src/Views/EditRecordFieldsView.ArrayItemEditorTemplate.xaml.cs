/*
 * Builds in code the row template for editing one item of an array field: a three-column grid with
 * a text entry, a remove button and an add button. Each row's binding context must expose
 * DisplayValue, IsValid, InputScope, NextCommand, RemoveItemCommand, AddItemCommand and a
 * ParentArray whose PreventRemove and PreventAdd flags hide the matching button and resize its
 * column. Platform checks adjust margins and vertical alignment. Converters are fetched through
 * GetStaticResource, which looks in the view's own resources before the application's.
 */
using System.Runtime.CompilerServices;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Views.Controls;
using Galsanex.Views.Effects;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private DataTemplate CreateArrayItemEditorTemplate()
        {
            // The factory runs each time a row is created, so every item gets its own grid and
            // controls instead of shared instances.
            return new DataTemplate(() =>
            {
                var grid = new Grid();

                // The first column keeps the default star width, so the entry takes whatever space
                // the two button columns leave.
                grid.ColumnDefinitions.Add(new ColumnDefinition());

                var removeColumn = new ColumnDefinition();
                // The column width and the remove button's visibility bind to the same flag, so
                // the width from the converter (parameter "42") and the InverseBool visibility
                // change together.
                removeColumn.SetBinding(ColumnDefinition.WidthProperty,
                    new Binding("ParentArray.PreventRemove",
                        converter: (IValueConverter)GetStaticResource("CollapseWidthConverter"),
                        converterParameter: "42"));
                grid.ColumnDefinitions.Add(removeColumn);

                var addColumn = new ColumnDefinition();
                addColumn.SetBinding(ColumnDefinition.WidthProperty,
                    new Binding("ParentArray.PreventAdd",
                        converter: (IValueConverter)GetStaticResource("CollapseWidthConverter"),
                        converterParameter: "42"));
                grid.ColumnDefinitions.Add(addColumn);

                var entry = new EntryView();
                entry.SetValue(Grid.ColumnProperty, 0);
                entry.HorizontalOptions = LayoutOptions.FillAndExpand;
                // These two use TemplateBinding, which resolves against a templated parent rather
                // than the item's binding context like the other bindings.
                entry.SetBinding(EntryView.KeyboardProperty, new TemplateBinding("Keyboard"));
                entry.SetBinding(EntryView.MaxLengthProperty, new TemplateBinding("MaxLength"));
                entry.SetBinding(EntryView.ReturnCommandProperty, new Binding("NextCommand"));
                entry.VerticalOptions = LayoutOptions.Center;
                // With the Done return key, pressing return runs the item's NextCommand through
                // the ReturnCommand binding.
                entry.SetValue(EntryView.ReturnTypeProperty, ReturnType.Done);
                entry.Margin = Device.RuntimePlatform == Device.iOS
                    ? new Thickness(0, 5, 0, 0)
                    : new Thickness(0);
                entry.SetBinding(KeyboardEffect.InputScopeProperty, new Binding("InputScope"));
                entry.SetBinding(EntryView.TextProperty, new Binding("DisplayValue"));

                // The bound IsValid is compared with the string "False". Text turns red while the
                // item is invalid and returns to normal once IsValid changes.
                var invalidTrigger = new DataTrigger(typeof(EntryView))
                {
                    Binding = new Binding("IsValid"),
                    Value = "False"
                };
                invalidTrigger.Setters.Add(new Setter { Property = EntryView.TextColorProperty, Value = Color.Red });
                entry.Triggers.Add(invalidTrigger);
                grid.Children.Add(entry);

                var removeButton = new IconButton();
                // Column indexes 0, 1 and 2 follow the order in which the ColumnDefinitions were
                // added above.
                removeButton.SetValue(Grid.ColumnProperty, 1);
                removeButton.SetBinding(TouchButton.CommandProperty, new Binding("RemoveItemCommand"));
                removeButton.HorizontalOptions = LayoutOptions.End;
                removeButton.SetValue(IconButton.IconProperty, AppIcon.Minus);
                removeButton.SetValue(IconButton.IconSizeProperty, 15d);
                removeButton.SetBinding(TouchButton.IsVisibleProperty,
                    new Binding("ParentArray.PreventRemove",
                        converter: (IValueConverter)GetStaticResource("InverseBool")));
                removeButton.Margin = Device.RuntimePlatform == Device.Android
                    ? new Thickness(0, 6, 0, 0)
                    : new Thickness(0);
                removeButton.VerticalOptions = GetButtonVerticalOptions();
                grid.Children.Add(removeButton);

                var addButton = new IconButton();
                addButton.SetValue(Grid.ColumnProperty, 2);
                addButton.SetBinding(TouchButton.CommandProperty, new Binding("AddItemCommand"));
                addButton.HorizontalOptions = LayoutOptions.End;
                addButton.SetValue(IconButton.IconProperty, AppIcon.Plus);
                addButton.SetValue(IconButton.IconSizeProperty, 15d);
                addButton.SetBinding(TouchButton.IsVisibleProperty,
                    new Binding("ParentArray.PreventAdd",
                        converter: (IValueConverter)GetStaticResource("InverseBool")));
                addButton.Margin = Device.RuntimePlatform == Device.Android
                    ? new Thickness(0, 6, 0, 0)
                    : new Thickness(0);
                addButton.VerticalOptions = GetButtonVerticalOptions();
                grid.Children.Add(addButton);

                return grid;
            });
        }

        /// <summary>
        /// Android aligns buttons to the top, together with their 6-unit top margin. iOS centres
        /// and expands them, and other platforms fill.
        /// </summary>
        private static LayoutOptions GetButtonVerticalOptions()
        {
            if (Device.RuntimePlatform == Device.Android)
                return LayoutOptions.Start;
            if (Device.RuntimePlatform == Device.iOS)
                return LayoutOptions.CenterAndExpand;
            return LayoutOptions.Fill;
        }

        /// <summary>
        /// The view's own ResourceDictionary wins. Otherwise the application dictionary's indexer
        /// is used, which throws if the key is missing there too.
        /// </summary>
        private object GetStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
