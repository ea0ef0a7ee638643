/*
 * Builds one tab item's visual tree in code: a grid holding a centred horizontal stack of an icon
 * and a micro-size caption, bound to the item's Icon and Text and coloured by app theme. Theme
 * colours are looked up by key, first in the resources of the elements in parentValues, then in
 * the application's resources.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    public partial class TemplateDesignerPage : ContentPage
    {
        /// <summary>
        /// Builds the view of a single tab item: an icon beside a small caption.
        /// </summary>
        private sealed partial class TabItemTemplate
        {
            /// <summary>
            /// FindResource searches these in array order and takes the first match, so earlier
            /// entries override later ones and the application; when null, only application
            /// resources are searched.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                var grid = new Grid { RowSpacing = 0 };

                var stack = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Center,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center
                };

                var icon = new AppIconView { Margin = new Thickness(2, 0) };
                icon.SetBinding(AppIconView.IconProperty, nameof(ITabItem.Icon));
                // Both theme colours are resolved here, while the template loads; a key found
                // nowhere throws KeyNotFoundException and no item is built.
                icon.SetOnAppTheme(AppIconView.IconColorProperty, FindResource("LightOnSurfaceColor"), FindResource("DarkOnSurfaceColor"));
                stack.Children.Add(icon);

                var label = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    VerticalOptions = LayoutOptions.Center
                };
                label.SetBinding(Label.TextProperty, nameof(ITabItem.Text));
                label.SetOnAppTheme(Label.TextColorProperty, FindResource("LightOnSurfaceColor"), FindResource("DarkOnSurfaceColor"));
                stack.Children.Add(label);

                grid.Children.Add(stack);
                return grid;
            }

            private object FindResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        // Entries that are not VisualElements, or whose Resources are null, are
                        // skipped rather than failing the lookup.
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                            return value;
                    }
                }

                var appResources = Application.Current?.Resources;
                if (appResources != null && appResources.TryGetValue(key, out var appValue))
                    return appValue;

                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
