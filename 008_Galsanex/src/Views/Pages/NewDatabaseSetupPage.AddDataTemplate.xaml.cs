/*
 * Builds Xamarin.Forms item templates for the setup popup: one shows each item's Name in a
 * caption-sized label whose color follows the light or dark app theme, and two show menu item Text
 * at size 16, differing only in margin. FindColor resolves theme colors from the page's resources
 * first, then the application's.
 */
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel;
using Galsanex.Views.Behaviors;
using Xamarin.Forms;

namespace Galsanex.Views.Pages {
    public partial class NewDatabaseSetupPage : PopupPage {
        DataTemplate AddDataTemplate() {
            // Both colors are looked up once per template and captured by the closure, so every
            // generated cell reuses them.
            Color lightForeground = FindColor("LightOnSurfaceAlternateColor");
            Color darkForeground = FindColor("DarkOnSurfaceAlternateColor");

            DataTemplate template = new DataTemplate(() => {
                var label = new Label {
                    Margin = new Thickness(0, 6, 0, 0),
                    FontSize = Device.GetNamedSize(NamedSize.Caption, typeof(Label)),
                };
                label.SetAppThemeColor(Label.TextColorProperty, lightForeground, darkForeground);
                // The path resolves against each item's BindingContext, so bound items need a Name
                // property.
                label.SetBinding(Label.TextProperty, nameof(ViewGroup.Name));

                var itemCell = new Grid {
                    Children = {
                        label
                    }
                };
                
                return itemCell;
            });

            return template;
        }

        DataTemplate AddMenuItemTemplate(Thickness margin) {
            return new DataTemplate(() => {
                var label = new Label {
                    Margin = margin,
                };
                label.SetBinding(Label.TextProperty, nameof(IMenuItem.Text));
                label.FontSize = 16;
                return label;
            });
        }

        DataTemplate AddMainMenuItemTemplate() {
            // Main items get 12 units of vertical margin versus 5 for sub items.
            return AddMenuItemTemplate(new Thickness(8, 12));
        }

        DataTemplate AddSubMenuItemTemplate() {
            return AddMenuItemTemplate(new Thickness(8, 5));
        }

        Color FindColor(string key) {
            if (this.Resources != null && this.Resources.TryGetValue(key, out object value)) {
                return (Color)value;
            }
            // Reached only when the page lacks the key; the cast assumes the stored value is a
            // Color.
            return (Color)Application.Current.Resources[key];
        }
    }
}
