/*
 * Turns whatever collection is assigned to MenuItems into a bottom-aligned, horizontally scrolling
 * row of icon buttons. MenuItems is handed to BindableLayout on the inner StackLayout, which
 * creates one button per item from the template and binds that button to its item. Each item
 * therefore needs SelectCommand, Icon, Text and IsVisible properties. Host and the subclass's
 * WorkspaceHost just hold values for bindings.
 */
using System.Collections;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views
{
    /// <summary>
    /// The menu shown while records are selected in a list: one button per menu item (its icon, text
    /// and SelectCommand), in a horizontally scrolling row.
    /// </summary>
    public class SelectionMenuView : ContentView
    {
        public static readonly BindableProperty HostProperty = BindableProperty.Create(nameof(Host), typeof(object), typeof(SelectionMenuView));

        /// <summary>
        /// Runs on every change, so assigning a new collection replaces all buttons. A collection
        /// that raises change notifications also adds or removes buttons as its items change.
        /// </summary>
        public static readonly BindableProperty MenuItemsProperty = BindableProperty.Create(nameof(MenuItems), typeof(IEnumerable), typeof(SelectionMenuView),
            propertyChanged: (b, o, n) => BindableLayout.SetItemsSource(((SelectionMenuView)b)._itemsLayout, (IEnumerable)n));

        private readonly StackLayout _itemsLayout;

        public SelectionMenuView()
        {
            // Zero spacing and the 72-unit button width make the row 72 wide per visible item, so
            // 6 items give 432. Centring keeps a short row in the middle, and a long one scrolls.
            _itemsLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, HorizontalOptions = LayoutOptions.Center };
            BindableLayout.SetItemTemplate(_itemsLayout, new DataTemplate(() =>
            {
                var button = new IconButton { IconPosition = IconPosition.Top, IconSize = 18, WidthRequest = 72, ShowBorder = false };
                button.SetBinding(TouchButton.CommandProperty, "SelectCommand");
                button.SetBinding(IconButton.IconProperty, "Icon");
                button.SetBinding(LabelButton.LabelTextProperty, "Text");
                // Binding IsVisible lets an item hide its button without leaving the collection. A
                // hidden button takes no room in the row.
                button.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");
                return button;
            }));
            VerticalOptions = LayoutOptions.End;
            Content = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = _itemsLayout };
        }

        /// <summary>
        /// The workspace host the selection belongs to.
        /// </summary>
        public object Host
        {
            get => GetValue(HostProperty);
            set => SetValue(HostProperty, value);
        }

        public IEnumerable MenuItems
        {
            get => (IEnumerable)GetValue(MenuItemsProperty);
            set => SetValue(MenuItemsProperty, value);
        }
    }

    /// <summary>
    /// The selection menu of a workspace record list.
    /// </summary>
    public class RecordSelectionMenuView : SelectionMenuView
    {
        public static readonly BindableProperty WorkspaceHostProperty = BindableProperty.Create(nameof(WorkspaceHost), typeof(object), typeof(RecordSelectionMenuView));

        public object WorkspaceHost
        {
            get => GetValue(WorkspaceHostProperty);
            set => SetValue(WorkspaceHostProperty, value);
        }
    }
}
