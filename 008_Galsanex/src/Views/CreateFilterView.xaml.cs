/*
 * Builds the row templates for a filter editor in code and registers them as resources before the
 * XAML loads. The constructor stores a template selector under the key "EditableTraitFilters", and
 * the selector picks a row for each filter control by its type. The generic row and the text row
 * come from one builder and differ only in the property paths that show and hold the typed value.
 * Each built row pairs a comparison picker with a value entry, and the picker's list items and
 * chosen item are drawn by two label factories.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Views.Controls;
using Xamarin.CommunityToolkit.Behaviors;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateFilterView : ContentView
    {
        public CreateFilterView()
        {
            // These resources must be added before InitializeComponent so the XAML can resolve the
            // key while it loads. The text row reuses the generic builder but binds to
            // ShowSearchText and SearchText in place of the defaults.
            Resources.Add("EditableTraitFilters", new FilterTemplateSelector { Generic = CreateGenericFilterTemplate(), Text = CreateGenericFilterTemplate("ShowSearchText", "SearchText"), Bool = LoadDataTemplate() });
            // This style has no key, so it applies to every DataTemplateView under this view and
            // replaces its control template with a bare ContentPresenter, which draws only the
            // content.
            Resources.Add(new Style(typeof(DataTemplateView)) { Setters = { new Setter { Property = TemplatedView.ControlTemplateProperty, Value = new ControlTemplate(typeof(ContentPresenter)) } } });
            InitializeComponent();
        }

        /// <summary>
        /// Each call returns a template whose factory builds a new layout for every item, so rows
        /// never share controls. showValue names a bool property that shows or hides the entry and
        /// sets the picker width, and value names the text property the entry binds to.
        /// </summary>
        private DataTemplate CreateGenericFilterTemplate(string showValue = "ShowValueTextBox", string value = "ValueText")
        {
            return new DataTemplate(() =>
            {
                var layout = new StackLayout { Orientation = StackOrientation.Horizontal };

                var vertical = new VisualState { Name = "Vertical" };
                // The vertical trigger holds from width 0 and the horizontal one from 640. The
                // manager applies the state with the largest satisfied MinWindowWidth, so an
                // 800-wide window stacks the row horizontally and a 500-wide window stacks it
                // vertically.
                vertical.StateTriggers.Add(new AdaptiveTrigger { MinWindowWidth = 0d });
                vertical.Setters.Add(new Setter { Property = StackLayout.OrientationProperty, Value = StackOrientation.Vertical });

                var horizontal = new VisualState { Name = "Horizontal" };
                horizontal.StateTriggers.Add(new AdaptiveTrigger { MinWindowWidth = 640d });
                horizontal.Setters.Add(new Setter { Property = StackLayout.OrientationProperty, Value = StackOrientation.Horizontal });

                var orientationGroup = new VisualStateGroup();
                orientationGroup.States.Add(vertical);
                orientationGroup.States.Add(horizontal);
                VisualStateManager.SetVisualStateGroups(layout, new VisualStateGroupList { orientationGroup });

                var comparisonSelector = new PickListSelector
                {
                    Margin = new Thickness(2d, 0d, 0d, 0d),
                    VerticalOptions = LayoutOptions.Start,
                    WidthRequest = 120d
                };
                comparisonSelector.SetValue(PickListSelector.HeaderProperty, "Comparison");
                comparisonSelector.SetBinding(PickListSelector.ItemsSourceProperty, "SupportedComparisons");
                comparisonSelector.SetBinding(PickListSelector.SelectedItemProperty, "SelectedComparison");
                // When the value is hidden, the picker widens to 150 to fill the freed room. When
                // the value is shown, it returns to the 120 it starts with.
                comparisonSelector.Triggers.Add(new DataTrigger(typeof(PickListSelector))
                {
                    Binding = new Binding(showValue),
                    Value = false,
                    Setters = { new Setter { Property = VisualElement.WidthRequestProperty, Value = 150d } }
                });
                comparisonSelector.Triggers.Add(new DataTrigger(typeof(PickListSelector))
                {
                    Binding = new Binding(showValue),
                    Value = true,
                    Setters = { new Setter { Property = VisualElement.WidthRequestProperty, Value = 120d } }
                });
                comparisonSelector.SetValue(PickListSelector.ItemTemplateProperty, new DataTemplate(CreateComparisonItemView));
                comparisonSelector.SetValue(PickListSelector.SelectedItemTemplateProperty, new DataTemplate(CreateSelectedComparisonItemView));
                layout.Children.Add(comparisonSelector);

                // TranslationY moves the entry down 4 units when it is drawn, but it does not
                // change the space the layout gives it.
                var valueEntry = new EntryView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    TranslationY = 4d,
                    WidthRequest = 120d
                };
                valueEntry.SetValue(EntryView.FontSizeProperty, 14d);
                valueEntry.SetBinding(VisualElement.IsVisibleProperty, showValue);
                valueEntry.SetValue(EntryView.PlaceholderProperty, "Value");
                valueEntry.SetBinding(EntryView.TextProperty, value);
                layout.Children.Add(valueEntry);

                return layout;
            });
        }

        /// <summary>The filter control's own row: a text field's comparison and text, a yes/no field's two values, else a comparison and value.</summary>
        private sealed class FilterTemplateSelector : DataTemplateSelector
        {
            public DataTemplate Generic { get; set; }
            public DataTemplate Text { get; set; }
            public DataTemplate Bool { get; set; }

            /// <summary>
            /// Type patterns also match subclasses. A null item or any other type falls through to
            /// Generic.
            /// </summary>
            protected override DataTemplate OnSelectTemplate(object item, BindableObject container) =>
                item switch { TextTraitFilterControl => Text, BoolTraitFilterControl => Bool, _ => Generic };
        }

        /// <summary>
        /// One comparison of the picker's list: its display name.
        /// </summary>
        private object CreateComparisonItemView()
        {
            var label = new Label { FontSize = 14d, VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, nameof(ComparisonTypeViewModel.DisplayName));
            return label;
        }

        /// <summary>
        /// The picker's chosen comparison: the display name of its SelectedItem.
        /// </summary>
        private object CreateSelectedComparisonItemView()
        {
            var label = new Label { FontSize = 14d, VerticalOptions = LayoutOptions.Center };
            // Unlike the list items, which bind straight to a comparison, this label reads the
            // comparison through the SelectedItem property of its binding context.
            label.SetBinding(Label.TextProperty, "SelectedItem." + nameof(ComparisonTypeViewModel.DisplayName));
            return label;
        }
    }
}
