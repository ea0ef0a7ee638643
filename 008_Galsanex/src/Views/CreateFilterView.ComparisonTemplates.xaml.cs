/*
 * Supplies the code-behind for a filter-creation view: it builds the XAML layout, then pads the
 * title section below the top safe-area inset. Two static factories return label templates that
 * show a comparison's DisplayName, one roomy and one compact.
 */
using Galsanex.ViewModel.Filtering;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateFilterView : ContentView
    {
        public CreateFilterView()
        {
            // Must run first, because it creates the named elements such as
            // FilterDisplayTitleSection.
            InitializeComponent();

            // With a top inset of 44, the top padding becomes 54.
            FilterDisplayTitleSection.Padding = new Thickness(6, DeviceInfo.TopSafeAreaInset + 10, 6, 10);
        }

        private static DataTemplate CreateComparisonItemTemplate()
        {
            // The factory runs once per created item, so each item gets its own label.
            return new DataTemplate(() =>
            {
                var label = new Label
                {
                    Padding = new Thickness(20, 10)
                };
                label.SetBinding(Label.TextProperty, nameof(ComparisonTypeViewModel.DisplayName));
                return label;
            });
        }

        private static DataTemplate CreateComparisonDisplayTemplate()
        {
            return new DataTemplate(() =>
            {
                // The narrow padding and tail truncation keep long names on one line.
                var label = new Label
                {
                    Padding = new Thickness(6, 0),
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                label.SetBinding(Label.TextProperty, nameof(ComparisonTypeViewModel.DisplayName));
                return label;
            });
        }
    }
}
