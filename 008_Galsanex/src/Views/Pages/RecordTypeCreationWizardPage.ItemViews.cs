/*
 * Builds the item views used by the record type wizard's pick lists. CreateMenuItemView is the
 * shared builder: a horizontal row with an optional icon bound to Icon and a label bound to Text.
 * The parameterless methods are the factories that the wizard's DataTemplates call, so every call
 * builds a new view tree and no view is shared between items. The line style factory reuses the
 * text-only row and puts a dashed sample line in front of it.
 */
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// Item views of the wizard's pick lists. Each item is a MenuItem (Text, Icon, Key) of the view model.
    /// </summary>
    public partial class RecordTypeCreationWizardPage
    {
        private static View CreateMenuItemView(bool showIcon)
        {
            var layout = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(6, 4), Spacing = 8 };
            // The icon is added only when asked for, and its visibility is also bound to HasIcon,
            // so items without an icon drop it from the row.
            if (showIcon)
            {
                var icon = new AppIconView { IconSize = 20, VerticalOptions = LayoutOptions.Center };
                icon.SetBinding(AppIconView.IconProperty, "Icon");
                icon.SetBinding(VisualElement.IsVisibleProperty, "HasIcon");
                layout.Children.Add(icon);
            }
            var text = new Label { VerticalOptions = LayoutOptions.Center };
            text.SetBinding(Label.TextProperty, "Text");
            layout.Children.Add(text);
            return layout;
        }

        /// <summary>
        /// Template and symbol type lists use the icon form both for their list items and for the
        /// selected-item display.
        /// </summary>
        private object CreateTemplateItemView() => CreateMenuItemView(true);

        private object CreateSelectedTemplateView() => CreateMenuItemView(true);

        private object CreateSymbolTypeItemView() => CreateMenuItemView(true);

        private object CreateSelectedSymbolTypeView() => CreateMenuItemView(true);

        /// <summary>
        /// Scale sizes show text only.
        /// </summary>
        private object CreateScaleSizeItemView() => CreateMenuItemView(false);

        /// <summary>
        /// A sample line drawn in the item's line style beside its name.
        /// </summary>
        private object CreateLineStyleItemView()
        {
            // The cast holds because CreateMenuItemView always returns a StackLayout; with no icon
            // its only child is the label, so inserting at 0 puts the sample before the name.
            var layout = (StackLayout)CreateMenuItemView(false);
            var sample = new Line { X1 = 0, Y1 = 0, X2 = 48, Y2 = 0, StrokeThickness = 2, WidthRequest = 48, HeightRequest = 2, VerticalOptions = LayoutOptions.Center, Stroke = Brush.Gray };
            // The converter is read from the page Resources each time a view is built, so
            // InitializeComponent must already have added this key.
            sample.SetBinding(Shape.StrokeDashArrayProperty, new Binding("Key", converter: (IValueConverter)Resources["ScreenGeometryStrokeDashArrayConverter"]));
            layout.Children.Insert(0, sample);
            return layout;
        }
    }
}
