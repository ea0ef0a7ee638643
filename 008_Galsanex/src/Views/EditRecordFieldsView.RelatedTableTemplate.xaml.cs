/*
 * Builds the view for a related-table field in code. It creates a grid that holds a search results
 * list and lays a floating add button over that list. The binding paths assume the grid's
 * inherited binding context is a RelatedTableEditor. All colors are looked up by resource key and
 * switch with the app's light or dark theme.
 */
using System.Collections.Generic;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private sealed class RelatedTableTemplate
        {
            internal object LoadDataTemplate()
            {
                var grid = new Grid();
                grid.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                    GetColor("LightSurfaceAlternateColor"),
                    GetColor("DarkSurfaceAlternateColor"));

                var searchResults = new SearchResultsView();
                // Points the results view's own context at SearchViewModel, so bindings inside it
                // resolve against the search model rather than the editor.
                searchResults.SetBinding(BindableObject.BindingContextProperty,
                    new Binding
                    {
                        Path = $"{nameof(RelatedTableEditor.SearchViewModel)}"
                    });
                searchResults.SetAppThemeColor(SearchResultsView.CollectionViewBackgroundColorProperty,
                    GetColor("LightSurfaceAlternateColor"),
                    GetColor("DarkSurfaceAlternateColor"));
                grid.Children.Add(searchResults);

                // End alignment on both axes pins the button to the bottom-right corner, and the
                // margin insets it 20 from the right and 100 from the bottom.
                var addButton = new IconButton
                {
                    Margin = new Thickness(0, 0, 20, 100),
                    HorizontalOptions = LayoutOptions.End,
                    ShowShadow = true,
                    ShowBorder = true,
                    IconColor = GetColor("SecondaryColor"),
                    Icon = AppIcon.Add,
                    StyleClass = new List<string>(1) { "FloatingActionButton" },
                    VerticalOptions = LayoutOptions.End
                };
                addButton.SetBinding(TouchButton.CommandProperty,
                    new Binding
                    {
                        Path = $"{nameof(RelatedTableEditor.AddNewDataCommand)}"
                    });
                addButton.SetAppThemeColor(TouchButton.BackgroundColorProperty,
                    GetColor("LightSurfaceColor"),
                    GetColor("LightSurfaceAlternateColor"));
                addButton.SetAppThemeColor(TouchButton.BorderColorProperty,
                    GetColor("LightSurfaceAlternateColor"),
                    GetColor("LightSurfaceAlternateColor"));
                // Both children share the grid's single cell, and adding the button last draws it
                // above the list.
                grid.Children.Add(addButton);

                return grid;
            }

            private static Color GetColor(string key)
            {
                // A missing key, or a value that is not a Color, falls back to Color.Default
                // instead of throwing.
                return Application.Current.Resources.TryGetValue(key, out var value) && value is Color color
                    ? color
                    : Color.Default;
            }
        }
    }
}
