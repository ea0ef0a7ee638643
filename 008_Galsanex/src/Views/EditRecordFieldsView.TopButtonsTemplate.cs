/*
 * Builds the control template for the two buttons above the field list. On the left is an "Edit
 * icon" button showing the record's icon and colour. On the right is an "Edit form" button that
 * appears only while AllowCustomizeFields is true. The layout takes the templated view's
 * BindingContext, so both buttons bind to the same view model as the fields view. Surface colours
 * are looked up once per load through FindResource, which walks parentValues and then the
 * application resources.
 */
using System.Collections.Generic;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private sealed partial class TopButtonsTemplate
        {
            internal object LoadDataTemplate()
            {
                var layout = new StackLayout
                {
                    Margin = new Thickness(6, 2, 6, 6),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0
                };
#pragma warning disable 618
                layout.SetBinding(BindableObject.BindingContextProperty, new TemplateBinding("BindingContext"));
#pragma warning restore 618

                // Fetched once and shared by both buttons. A missing key throws here, before any
                // button is built.
                var lightSurface = FindResource("LightSurfaceColor");
                var darkSurface = FindResource("DarkSurfaceColor");

                var styleButton = new IconButton();
                styleButton.SetBinding(TouchButton.CommandProperty, nameof(EditRecordViewModel.ShowStyleSelectorCommand));
                // StartAndExpand lets this button take the spare width, which pushes the
                // End-aligned form button to the right edge.
                styleButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.StartAndExpand);
                styleButton.SetBinding(IconButton.IconProperty, nameof(EditRecordViewModel.Icon));
                styleButton.SetBinding(IconButton.IconColorProperty, nameof(EditRecordViewModel.Color));
                styleButton.SetValue(LabelButton.LabelTextProperty, "Edit icon");
                styleButton.SetOnAppTheme(TouchButton.BackgroundColorProperty, lightSurface, darkSurface);
                styleButton.SetOnAppTheme(TouchButton.BorderColorProperty, lightSurface, darkSurface);
                layout.Children.Add(styleButton);

                var formButton = new IconButton();
                formButton.SetBinding(TouchButton.CommandProperty, nameof(EditRecordViewModel.CustomizeFieldsCommand));
                formButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
                formButton.SetValue(IconButton.IconProperty, AppIcon.Grid);
                // The button is always created but stays hidden while AllowCustomizeFields is
                // false.
                formButton.SetBinding(TouchButton.IsVisibleProperty, nameof(EditRecordViewModel.AllowCustomizeFields));
                formButton.SetValue(LabelButton.LabelTextProperty, "Edit form");
                formButton.SetOnAppTheme(TouchButton.BackgroundColorProperty, lightSurface, darkSurface);
                formButton.SetOnAppTheme(TouchButton.BorderColorProperty, lightSurface, darkSurface);
                layout.Children.Add(formButton);

                return layout;
            }

            private object FindResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        // With parentValues set to the ControlTemplate and the view, only the
                        // view's Resources can answer here. "LightSurfaceColor" is never added to
                        // them, so it resolves from the application.
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                            return value;
                        if (parent is ResourceDictionary dictionary && dictionary.TryGetValue(key, out var dictionaryValue))
                            return dictionaryValue;
                    }
                }
                // When there is no current application, the lookup falls through to the exception
                // naming the key.
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                    return appValue;
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
