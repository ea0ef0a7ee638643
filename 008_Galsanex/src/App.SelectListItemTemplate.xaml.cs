/*
 * Builds the visual for one item in a select list: a bordered Frame wrapping a one-line Label.
 * Both views bind to the item's data context. DisplayValue supplies the text. When IsColored
 * matches "True", a data trigger fills the Frame with the item's Color, hides its border, and
 * recolors the text through a contrast converter. Otherwise theme-dependent resource colors are
 * used. Every color is looked up in Application.Current.Resources each time a template is created,
 * so those keys must already be registered by then.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex
{
    public partial class App : Application
    {
        private sealed partial class SelectListTemplates
        {
            internal sealed partial class SelectListItemTemplate
            {
                /// <summary>
                /// Each call returns a new, unshared Frame and Label pair, so every list item gets
                /// its own view tree and its own Style instances. The bindings carry no source, so
                /// they resolve against the BindingContext that the Frame receives and the Label
                /// inherits as its Content.
                /// </summary>
                internal object LoadDataTemplate()
                {
                    // MaxLines = 1 keeps each item a single line. Centering the text vertically in
                    // a vertically centered label keeps it aligned inside the Frame's padding.
                    var label = new Label
                                {
                                    MaxLines = 1,
                                    VerticalOptions = LayoutOptions.Center,
                                    VerticalTextAlignment = TextAlignment.Center,
                                    Style = new Style(typeof(Label))
                                            {
                                                Setters =
                                                {
                                                    new Setter
                                                    {
                                                        // ProvideValue(null) resolves the extension to a
                                                        // value outside XAML. That value picks the light or
                                                        // dark resource color according to the current app
                                                        // theme. It is the base text color, and the
                                                        // IsColored trigger below replaces it while active.
                                                        Property = Label.TextColorProperty,
                                                        Value = new AppThemeBindingExtension
                                                                {
                                                                    Light = Application.Current.Resources["LightOnSurfaceColor"],
                                                                    Dark = Application.Current.Resources["DarkOnSurfaceColor"]
                                                                }
                                                                .ProvideValue(null)
                                                    }
                                                },
                                                Triggers =
                                                {
                                                    new DataTrigger(typeof(Label))
                                                    {
                                                        // The trigger's condition is reevaluated whenever
                                                        // IsColored changes. When it stops matching, the
                                                        // Label goes back to the theme color from the base
                                                        // setter.
                                                        Binding = new Binding("IsColored"),
                                                        Value = "True",
                                                        Setters =
                                                        {
                                                            new Setter()
                                                            {
                                                                // The converter must be registered under this key
                                                                // and implement IValueConverter. Otherwise the cast
                                                                // fails when the template is built. It turns the
                                                                // item's Color into a text color meant to stay
                                                                // readable on the background that the Frame trigger
                                                                // sets to that same Color.
                                                                Property = Label.TextColorProperty,
                                                                Value = new Binding(
                                                                                    "Color",
                                                                                    converter:
                                                                                    (IValueConverter) Application
                                                                                       .Current.Resources["ContrastColorConverter"])
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                };
                    // The text comes only from DisplayValue. The Color and IsColored properties
                    // affect styling only.
                    label.SetBinding(Label.TextProperty, new Binding("DisplayValue"));

                    // Android items get a corner radius of 16 and iOS items 14. Any other platform
                    // gets -1, the Frame's default value, so its renderer keeps its own default
                    // radius. The right margin of 3 separates adjacent items.
                    return new Frame
                           {
                               Margin = new Thickness(0, 2, 3, 2),
                               Padding = new Thickness(10, 4),
                               CornerRadius = Device.RuntimePlatform == Device.Android
                                                  ? 16f
                                                  : Device.RuntimePlatform == Device.iOS
                                                      ? 14f
                                                      : -1f,
                               HasShadow = false,
                               MinimumWidthRequest = 32,
                               Style = new Style(typeof(Frame))
                                       {
                                           Setters =
                                           {
                                               new Setter()
                                               {
                                                   // The border uses the themed divider color when the
                                                   // item is not colored.
                                                   Property = Frame.BorderColorProperty,
                                                   Value = new AppThemeBindingExtension
                                                           {
                                                               Light = Application.Current.Resources["LightDividerOnSurfaceColor"],
                                                               Dark = Application.Current.Resources["DarkDividerOnSurfaceColor"]
                                                           }
                                                           .ProvideValue(null)
                                               }
                                           },
                                           Triggers =
                                           {
                                               new DataTrigger(typeof(Frame))
                                               {
                                                   // This trigger reads the same IsColored binding as
                                                   // the Label trigger, so the background and the text
                                                   // color change together.
                                                   Binding = new Binding("IsColored"),
                                                   Value = "True",
                                                   Setters =
                                                   {
                                                       new Setter
                                                       {
                                                           // The background binds straight to Color. Making the
                                                           // border transparent at the same moment keeps a
                                                           // divider line from framing the filled item.
                                                           Property = VisualElement.BackgroundColorProperty,
                                                           Value = new Binding("Color")
                                                       },
                                                       new Setter
                                                       {
                                                           Property = Frame.BorderColorProperty,
                                                           Value = Color.Transparent
                                                       }
                                                   }
                                               }
                                           }
                                       },
                               Content = label
                           };
                }
            }
        }
    }
}
