/*
 * Builds the DataTemplate for a boolean trait filter: a themed "Included values" heading above one
 * horizontal row holding a checkbox and label for the false option, then a checkbox and label for
 * the true option. Each control is bound by property name to a BoolTraitFilterControl expected as
 * its binding context. Ticking a box writes back to FalseValueChecked or TrueValueChecked, and the
 * labels show the two option texts.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Galsanex.ViewModel;
using Galsanex.ViewModel.Filtering;

using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Views
{
    public partial class CreateFilterView : ContentView
    {
        private DataTemplate LoadDataTemplate()
        {
            // The factory runs once for each view the template creates, so every filter item gets
            // its own set of controls rather than sharing one instance.
            return new DataTemplate(() =>
            {
                StackLayout viewLayout = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Spacing = 0d
                };
                Label valueLabel = new Label()
                {
                    Text = "Included values"
                };
                // Picks the colour by the current light or dark app theme; the casts fail at
                // runtime if either resource key is missing or holds something other than a Color.
                valueLabel.SetAppThemeColor(Label.TextColorProperty,
                    (Color)Application.Current.Resources["LightOnSurfaceAlternateColor"],
                    (Color)Application.Current.Resources["DarkOnSurfaceAlternateColor"]);
                viewLayout.Children.Add(valueLabel);

                StackLayout stackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Start
                };
                CheckBox falseValueChecked = new CheckBox
                {
                    Margin = new Thickness(5, 0, 0, 0),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                falseValueChecked.SetBinding(CheckBox.IsCheckedProperty, nameof(BoolTraitFilterControl.FalseValueChecked));
                stackLayout.Children.Add(falseValueChecked);

                // The -16 left margin pulls the label back into the checkbox's trailing space, and
                // InputTransparent lets taps there reach the elements beneath instead of stopping
                // at the label.
                Label falseOptionValue = new Label()
                {
                    Margin = new Thickness(-16, 0, 0, 0),
                    FontSize = 15,
                    InputTransparent = true,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.Center
                };
                falseOptionValue.SetBinding(Label.TextProperty, nameof(BoolTraitFilterControl.FalseOptionValue));
                stackLayout.Children.Add(falseOptionValue);

                CheckBox trueValueChecked = new CheckBox
                {
                    Margin = new Thickness(5, 0, 0, 0),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center
                };
                trueValueChecked.SetBinding(CheckBox.IsCheckedProperty, nameof(BoolTraitFilterControl.TrueValueChecked));
                stackLayout.Children.Add(trueValueChecked);

                // Laid out like the false-option label, with an extra -6 right margin.
                Label trueOptionValue = new Label()
                {
                    Margin = new Thickness(-16, 0, -6, 0),
                    FontSize = 15,
                    InputTransparent = true,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.Center
                };
                trueOptionValue.SetBinding(Label.TextProperty, nameof(BoolTraitFilterControl.TrueOptionValue));
                stackLayout.Children.Add(trueOptionValue);

                // The heading sits above the row because viewLayout keeps StackLayout's default
                // vertical orientation.
                viewLayout.Children.Add(stackLayout);
                return viewLayout;
            });
        }
    }
}
