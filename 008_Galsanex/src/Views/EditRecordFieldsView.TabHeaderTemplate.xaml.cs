/*
 * Builds, in code, the visual tree for one form tab header, with every binding path relative to
 * the tab item (an IFormTab). A padded grid holds a centred horizontal stack of an optional icon
 * and a title, plus a thin bar along the bottom that appears only for the selected tab. Tapping
 * the grid runs the tab's SelectCommand through InteractionBehavior. Icon, text and bar colours
 * bind to the Color property of the nearest ancestor binding context of type EditRecordViewModel,
 * passed through a converter found by key, first in the resources of the parentValues elements and
 * then in the application resources.
 */
using Galsanex.ViewModel;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Effects;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private sealed partial class TabHeaderTemplate
        {
            /// <summary>
            /// Each call returns a new grid, so every tab gets its own controls and bindings.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var grid = new Grid
                {
                    RowSpacing = 0,
                    Padding = new Thickness(6),
                    TranslationY = -2
                };
                // When IsShowing is false the whole header, bar included, is hidden.
                grid.SetBinding(VisualElement.IsVisibleProperty, nameof(IFormTab.IsShowing));

                var tapBehavior = new InteractionBehavior();
                tapBehavior.SetBinding(InteractionBehavior.TappedCommandProperty, nameof(IFormTab.SelectCommand));
                grid.Behaviors.Add(tapBehavior);

                var header = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Center,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.End,
                    Margin = new Thickness(6)
                };
                header.Effects.Add(new TouchEffectWorkaround());

                var icon = new AppIconView
                {
                    Margin = new Thickness(0)
                };
                icon.SetBinding(VisualElement.IsVisibleProperty, nameof(IFormTab.HasIcon));
                // Height, width and icon size are all fixed at 20, so the icon keeps a 20 by 20
                // box.
                icon.SetValue(VisualElement.HeightRequestProperty, 20d);
                icon.SetValue(AppIconView.IconSizeProperty, 20d);
                icon.SetValue(VisualElement.WidthRequestProperty, 20d);
                icon.SetBinding(AppIconView.IconProperty, nameof(IFormTab.Icon));

                // The colour binding goes in through a style setter, and its converter is looked
                // up once, when the template loads.
                var iconStyle = new Style(typeof(AppIconView));
                iconStyle.Setters.Add(new Setter
                {
                    Property = AppIconView.IconColorProperty,
                    Value = CreateColorBinding("ContrastColorConverter")
                });
                icon.Style = iconStyle;
                header.Children.Add(icon);

                var title = new Label
                {
                    VerticalOptions = LayoutOptions.Center
                };
                title.SetBinding(Label.TextProperty, nameof(IFormTab.Text));

                // When HasIcon matches "True", the title drops to the Micro named size, so text
                // beside an icon is smaller than text alone.
                var smallTextTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding(nameof(IFormTab.HasIcon)),
                    Value = "True"
                };
                smallTextTrigger.Setters.Add(new Setter
                {
                    Property = Label.FontSizeProperty,
                    Value = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                });

                var titleStyle = new Style(typeof(Label));
                titleStyle.Triggers.Add(smallTextTrigger);
                titleStyle.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = CreateColorBinding("ContrastColorConverter")
                });
                title.Style = titleStyle;
                header.Children.Add(title);

                grid.Children.Add(header);

                // The bar is 2 units tall and sits at the bottom of the grid, and a corner radius
                // of 1 fully rounds its ends.
                var selectionBar = new BoxView
                {
                    VerticalOptions = LayoutOptions.End,
                    HeightRequest = 2,
                    CornerRadius = new CornerRadius(1)
                };
                selectionBar.SetBinding(VisualElement.IsVisibleProperty, nameof(IFormTab.IsSelected));
                // The bar uses the "ContrastConverter" key, not the "ContrastColorConverter" key
                // used for the icon and title.
                selectionBar.SetBinding(BoxView.ColorProperty, CreateColorBinding("ContrastConverter"));
                selectionBar.Effects.Add(new TouchEffectWorkaround());
                grid.Children.Add(selectionBar);

                return grid;
            }

            private Binding CreateColorBinding(string converterKey)
            {
                // If no resource matches the key, or it is not an IValueConverter, the converter
                // is null and the Color value is bound unconverted.
                return new Binding(
                    "Color",
                    converter: FindResource(converterKey) as IValueConverter,
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(EditRecordViewModel)));
            }

            /// <summary>
            /// The first match wins: parentValues entries are tried in order, entries that are not
            /// a VisualElement are skipped, application resources come next, and null means the key
            /// was found nowhere.
            /// </summary>
            private object FindResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (var value in parentValues)
                    {
                        if (value is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var resource))
                            return resource;
                    }
                }

                // Application.Current can be null, for example when no application is running, so
                // it is checked first.
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appResource))
                    return appResource;

                return null;
            }
        }
    }
}
