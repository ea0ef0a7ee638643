/*
 * Holds an item list and scroll bar settings as bindable properties for a control template to
 * render. It has no logic, so how items look and how the list scrolls are left to the template.
 */
using System.Collections;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A row of items whose look comes from its control template (the MultiSelectMenu style of
    /// Themes/TemplatedItemsView.xaml lays ItemsSource out in a scrolling row).
    /// </summary>
    public class TemplatedItemsView : TemplatedView
    {
        /// <summary>
        /// Typed as a plain IEnumerable so any sequence can be bound. No default is given, so it
        /// starts null.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(TemplatedItemsView));

        /// <summary>
        /// ScrollBarVisibility.Default lets each platform choose its usual scroll bar behaviour on
        /// both axes.
        /// </summary>
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(TemplatedItemsView), ScrollBarVisibility.Default);

        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(TemplatedItemsView), ScrollBarVisibility.Default);

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty);
            set => SetValue(HorizontalScrollBarVisibilityProperty, value);
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
            set => SetValue(VerticalScrollBarVisibilityProperty, value);
        }
    }
}
