/*
 * Builds three code-defined DataTemplates for this partial view. Two render a default value
 * strategy item: one shows its name above an italic description, the other shows the name alone.
 * The third renders an is-colored option as a checkbox beside a title and a smaller hint. Each
 * factory lambda runs every time its template is inflated, so every item gets its own controls,
 * bound to that item's BindingContext.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Galsanex.Views.Effects;
using Galsanex.Views.Pages;
using Galsanex.Storage.Model;
using Galsanex.ViewModel.RecordTypeDesign;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DefaultValueStrategy = Galsanex.Storage.Model.MetaData.DefaultValueStrategy;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        // Shows a default value strategy's name with its description in italics below it.
        private static DataTemplate CreateStrategyDetailTemplate()
        {
            // Spans take their binding context from the label, so both bindings resolve against
            // the strategy view model.
            return new DataTemplate(() =>
            {
                var label = new Label { Margin = new Thickness(4, 8) };

                var nameSpan = new Span();
                nameSpan.SetBinding(Span.TextProperty,
                    new Binding(nameof(DefaultValueMetaDataOptions.DefaultValueStrategyViewModel.DisplayName), BindingMode.OneWay));

                // A literal newline span puts the description on its own line inside a single
                // label, so no extra layout is needed.
                var breakSpan = new Span { Text = Environment.NewLine };

                var descriptionSpan = new Span { FontAttributes = FontAttributes.Italic };
                descriptionSpan.SetBinding(Span.TextProperty,
                    new Binding(nameof(DefaultValueMetaDataOptions.DefaultValueStrategyViewModel.Description), BindingMode.OneWay));

                var formattedText = new FormattedString();
                // Spans render in the order they are added: name, line break, then description.
                formattedText.Spans.Add(nameSpan);
                formattedText.Spans.Add(breakSpan);
                formattedText.Spans.Add(descriptionSpan);
                label.FormattedText = formattedText;

                return label;
            });
        }

        // Shows only a default value strategy's name.
        private static DataTemplate CreateStrategyNameTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty,
                    nameof(DefaultValueMetaDataOptions.DefaultValueStrategyViewModel.DisplayName));
                return label;
            });
        }

        /// <summary>
        /// The row's binding context must expose an IsColored property for the checkbox binding to
        /// resolve.
        /// </summary>
        private static DataTemplate CreateIsColoredTemplate()
        {
            return new DataTemplate(() =>
            {
                var layout = new StackLayout { Orientation = StackOrientation.Horizontal };

                var checkBox = new CheckBox();
                // CheckBox.IsChecked binds two-way by default, so ticking the box writes back to
                // IsColored.
                checkBox.SetBinding(CheckBox.IsCheckedProperty, nameof(IsColoredConfigurationControl.IsColored));
                layout.Children.Add(checkBox);

                // Zero spacing keeps the title and hint together, and centring aligns them with
                // the checkbox.
                var textLayout = new StackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center
                };
                textLayout.Children.Add(new Label { Text = "Is Colored" });
                textLayout.Children.Add(new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    Text = "Selectable options will be colored"
                });
                layout.Children.Add(textLayout);

                return layout;
            });
        }
    }
}
