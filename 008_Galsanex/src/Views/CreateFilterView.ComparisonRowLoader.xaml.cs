/*
 * Builds a fresh visual tree for one filter row on each call: a vertical container holding a
 * horizontal row (a comparison pick-list and an Add icon button) above a horizontally scrolling,
 * wrapping list of values. Every binding path resolves against the binding context the tree
 * receives, such as SupportedComparisons, IsRelationshipSelectorVisible and the ArrayEditor
 * members. The pick-list's item templates and the values' item template each get their own loader.
 * Each loader shares this loader's root and gets a parent chain from WithParents, listing the
 * enclosing elements nearest first, then this loader's own parentValues.
 */
using System;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Filtering;
using Galsanex.Views.Controls;
namespace Galsanex.Views
{
    public partial class CreateFilterView : ContentView
    {
        private sealed partial class gg
        {
            internal object LoadDataTemplate()
            {
                // Vertical stack that is returned: the row goes in first, then the scroller, so
                // values appear below the selector.
                var container = new StackLayout();

                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };

                var comparisonSelector = new PickListSelector
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    VerticalOptions = LayoutOptions.Start,
                    WidthRequest = 100
                };
                comparisonSelector.SetValue(PickListSelector.HeaderProperty, "Comparison");
                comparisonSelector.SetBinding(PickListSelector.ItemsSourceProperty, "SupportedComparisons");
                comparisonSelector.SetBinding(PickListSelector.SelectedItemProperty, "SelectedComparison");

                // The Add button's visibility is bound to the same flag, so these two triggers
                // switch the selector to 150 wide when the button is hidden and back to 100 when
                // it shows.
                var hiddenSelectorTrigger = new DataTrigger(typeof(PickListSelector))
                {
                    Binding = new Binding("IsRelationshipSelectorVisible"),
                    Value = "False"
                };
                hiddenSelectorTrigger.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 150d });
                comparisonSelector.Triggers.Add(hiddenSelectorTrigger);

                var visibleSelectorTrigger = new DataTrigger(typeof(PickListSelector))
                {
                    Binding = new Binding("IsRelationshipSelectorVisible"),
                    Value = "True"
                };
                visibleSelectorTrigger.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 100d });
                comparisonSelector.Triggers.Add(visibleSelectorTrigger);

                // parentValues is assigned after the DataTemplate is built, but the factory only
                // runs when the template creates content. The chain here is template, selector,
                // row, container, then this loader's parents.
                var itemLoader = new gh { root = root };
                var itemTemplate = new DataTemplate(itemLoader.LoadDataTemplate);
                itemLoader.parentValues = WithParents(itemTemplate, comparisonSelector, row, container);
                comparisonSelector.SetValue(PickListSelector.ItemTemplateProperty, itemTemplate);

                // Separate template for how the chosen comparison is displayed, given the same
                // parent chain as the item template.
                var selectedItemLoader = new gi { root = root };
                var selectedItemTemplate = new DataTemplate(selectedItemLoader.LoadDataTemplate);
                selectedItemLoader.parentValues = WithParents(selectedItemTemplate, comparisonSelector, row, container);
                comparisonSelector.SetValue(PickListSelector.SelectedItemTemplateProperty, selectedItemTemplate);

                row.Children.Add(comparisonSelector);

                // A top margin of 26 combined with TranslationY of -3 draws the button 23 units
                // below the row's top edge.
                var addButton = new IconButton
                {
                    Margin = new Thickness(0, 26, 0, 0),
                    HorizontalOptions = LayoutOptions.Start,
                    TranslationY = -3,
                    VerticalOptions = LayoutOptions.Start
                };
                addButton.SetValue(TouchButton.PaddingProperty, new Thickness(16, 12));
                addButton.SetBinding(TouchButton.CommandProperty, "ArrayEditor.AddRelationshipCommand");
                addButton.SetValue(IconButton.IconProperty, AppIcon.Add);
                addButton.SetValue(IconButton.IconSizeProperty, 17d);
                addButton.SetBinding(TouchButton.IsVisibleProperty, "IsRelationshipSelectorVisible");
                addButton.SetValue(LabelButton.LabelTextProperty, "Add");
                // A dynamic resource reference, so a replaced style resource is picked up without
                // rebuilding the button.
                addButton.SetDynamicResource(VisualElement.StyleProperty, "AlternateIconButtonStyle");

                row.Children.Add(addButton);
                container.Children.Add(row);

                // The right margin of -60 lets the scroller reach 60 units past the container's
                // right edge.
                var valuesScroller = new ScrollView
                {
                    Margin = new Thickness(0, 0, -60, 0),
                    Orientation = ScrollOrientation.Horizontal
                };
                // Hidden together with the Add button when the relationship selector is not
                // visible.
                valuesScroller.SetBinding(VisualElement.IsVisibleProperty, "IsRelationshipSelectorVisible");

                // Column direction with wrapping and a fixed height of 96 fills values downward,
                // then starts new columns to the right, which the horizontal scroller exposes.
                var valuesLayout = new FlexLayout
                {
                    AlignItems = FlexAlignItems.Start,
                    Direction = FlexDirection.Column,
                    HeightRequest = 96,
                    JustifyContent = FlexJustify.Start,
                    TranslationX = -6,
                    Wrap = FlexWrap.Wrap
                };
                valuesLayout.SetBinding(BindableLayout.ItemsSourceProperty, "ArrayEditor.Values");
                // Also hidden on its own when there are no values, even if the scroller is
                // visible.
                valuesLayout.SetBinding(VisualElement.IsVisibleProperty, "ArrayEditor.HasValues");

                var valueLoader = new gj { root = root };
                var valueTemplate = new DataTemplate(valueLoader.LoadDataTemplate);
                // This chain skips the row, since the values live under the scroller rather than
                // the row.
                valueLoader.parentValues = WithParents(valueTemplate, valuesLayout, valuesScroller, container);
                BindableLayout.SetItemTemplate(valuesLayout, valueTemplate);

                valuesScroller.Content = valuesLayout;
                container.Children.Add(valuesScroller);

                return container;
            }

            /// <summary>
            /// Returns a new array with the given elements first, then parentValues. For example, 4
            /// elements and 2 parents give length 6, with parents at indices 4 and 5. Neither input
            /// array is changed.
            /// </summary>
            private object[] WithParents(params object[] elements)
            {
                var values = new object[elements.Length + parentValues.Length];
                elements.CopyTo(values, 0);
                parentValues.CopyTo(values, elements.Length);
                return values;
            }
        }
    }
}
