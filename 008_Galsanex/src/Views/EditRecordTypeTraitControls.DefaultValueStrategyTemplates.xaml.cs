/*
 * Builds two Xamarin.Forms data templates in code for items bound to
 * DefaultValueStrategyViewModel: a detail label that shows the display name above an italic
 * description, and a plain label that shows only the display name.
 */
using System;
using static Galsanex.ViewModel.DefaultValueMetaDataOptions;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        private static DataTemplate DefaultValueStrategyDetailTemplate
        {
            get
            {
                // Each read of the property returns a new DataTemplate, and its factory lambda
                // runs once per item it renders, so every item gets its own Label and spans.
                return new DataTemplate(() =>
                {
                    var label = new Label { Margin = new Thickness(4d, 8d) };

                    var displayNameSpan = new Span();
                    displayNameSpan.SetBinding(Span.TextProperty,
                        new Binding(nameof(DefaultValueStrategyViewModel.DisplayName), BindingMode.OneWay));

                    // This newline span puts the description on a second line below the name
                    // within the same Label.
                    var separatorSpan = new Span { Text = Environment.NewLine };

                    var descriptionSpan = new Span { FontAttributes = FontAttributes.Italic };
                    descriptionSpan.SetBinding(Span.TextProperty,
                        new Binding(nameof(DefaultValueStrategyViewModel.Description), BindingMode.OneWay));

                    var formattedText = new FormattedString();
                    formattedText.Spans.Add(displayNameSpan);
                    formattedText.Spans.Add(separatorSpan);
                    formattedText.Spans.Add(descriptionSpan);

                    label.FormattedText = formattedText;
                    return label;
                });
            }
        }

        private static DataTemplate DefaultValueStrategyNameTemplate
        {
            get
            {
                return new DataTemplate(() =>
                {
                    var label = new Label();
                    // Unlike the detail template, this binding leaves the mode at its default.
                    label.SetBinding(Label.TextProperty,
                        new Binding(nameof(DefaultValueStrategyViewModel.DisplayName)));
                    return label;
                });
            }
        }
    }
}
