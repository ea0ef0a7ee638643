// Stand-in for Xamarin.CommunityToolkit.Markup: fluent helpers to build views in C#.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Markup
{
    public static class ViewExtensions
    {
        public static TView Margins<TView>(this TView view, double left = 0, double top = 0, double right = 0, double bottom = 0)
            where TView : View
        {
            view.Margin = new Thickness(left, top, right, bottom);
            return view;
        }

        public static TLabel TextColor<TLabel>(this TLabel label, Color textColor)
            where TLabel : Label
        {
            label.TextColor = textColor;
            return label;
        }

        public static TBindable Bind<TBindable>(this TBindable bindable, BindableProperty targetProperty, string path = ".", BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null)
            where TBindable : BindableObject
        {
            bindable.SetBinding(targetProperty, new Binding(path, mode, converter, converterParameter, stringFormat, source));
            return bindable;
        }

        /// <summary>Binds the default property of the view (ItemsSource for item views, Text for text views).</summary>
        public static TBindable Bind<TBindable>(this TBindable bindable, string path = ".", BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null)
            where TBindable : BindableObject
        {
            // Only these view types have a default property in this stub, and every other view
            // throws here. The toolkit's own list also covers other views, such as switches,
            // sliders and buttons.
            var property = bindable switch
            {
                ItemsView => ItemsView.ItemsSourceProperty,
                ListView => ListView.ItemsSourceProperty,
                Picker => Picker.ItemsSourceProperty,
                Label => Label.TextProperty,
                InputView => Entry.TextProperty,
                Layout => BindableLayout.ItemsSourceProperty,
                _ => throw new ArgumentException($"No default bindable property is known for {bindable.GetType()}")
            };
            return bindable.Bind(property, path, mode, converter, converterParameter, stringFormat, source);
        }
    }
}
