/*
 * Builds the template for the related form type rows under a hierarchy item. Each row is a
 * horizontal stack with a 16-unit icon and a label bound to the item's Icon, Color and Text. A
 * data trigger narrows the row's indent when the enclosing ProjectHierarchyItem's binding context
 * reports IsFirst.
 */
using Xamarin.Forms;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;

namespace Galsanex.Views.Pages
{
    public partial class TemplateDesignerPage : ContentPage
    {
        // Row layout for each related form type shown under a hierarchy item
        private DataTemplate CreateRelatedFormTypeTemplate()
        {
            // The factory runs for each generated row, so every row gets its own layout, trigger
            // and views.
            return new DataTemplate(() =>
            {
                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(40, 0, 0, 0)
                };

                // While the ancestor's IsFirst is true, the left margin changes from 40 to 28.
                // When it turns false, the setter is undone and 40 returns.
                var firstItemTrigger = new DataTrigger(typeof(StackLayout))
                {
                    Binding = new Binding("IsFirst", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ProjectHierarchyItem))),
                    Value = true
                };
                firstItemTrigger.Setters.Add(new Setter
                {
                    Property = View.MarginProperty,
                    Value = new Thickness(28, 0, 0, 0)
                });
                row.Triggers.Add(firstItemTrigger);

                var icon = new AppIconView();
                icon.SetBinding(AppIconView.IconProperty, "Icon");
                icon.SetBinding(AppIconView.IconColorProperty, "Color");
                icon.VerticalOptions = LayoutOptions.Center;
                icon.SetValue(AppIconView.IconSizeProperty, 16d);
                icon.HeightRequest = 16;
                icon.WidthRequest = 16;
                row.Children.Add(icon);

                var label = new Label
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 6),
                    FontSize = 12
                };
                label.SetBinding(Label.TextProperty, "Text");
                row.Children.Add(label);

                return row;
            });
        }
    }
}
