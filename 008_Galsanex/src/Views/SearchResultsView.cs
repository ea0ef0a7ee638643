/*
 * Shows a search's results in a CollectionView built in code. The list binds to SearchResults on
 * the inherited BindingContext, and each row binds Name, RecordDisplayDate and Command on its own
 * item.
 */
using Xamarin.Forms;

namespace Galsanex.Views
{
    /// <summary>
    /// The records a search view model found (its SearchResults), one row per record with its name
    /// and date; tapping a row runs the record's Command.
    /// </summary>
    public class SearchResultsView : ContentView
    {
        /// <summary>
        /// The change callback copies the colour straight onto the inner list. It runs only when
        /// the value actually changes, so until a colour is set the list keeps its own background.
        /// </summary>
        public static readonly BindableProperty CollectionViewBackgroundColorProperty = BindableProperty.Create(nameof(CollectionViewBackgroundColor), typeof(Color), typeof(SearchResultsView), Color.Default,
            propertyChanged: (b, o, n) => ((SearchResultsView)b)._results.BackgroundColor = (Color)n);

        private readonly CollectionView _results;

        public SearchResultsView()
        {
            _results = new CollectionView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var row = new StackLayout { Padding = new Thickness(12, 8), Spacing = 0 };
                    var tap = new TapGestureRecognizer();
                    // Command is resolved on each result item, not on the search view model.
                    tap.SetBinding(TapGestureRecognizer.CommandProperty, "Command");
                    row.GestureRecognizers.Add(tap);
                    var name = new Label();
                    name.SetBinding(Label.TextProperty, "Name");
                    var date = new Label { FontSize = 12 };
                    date.SetBinding(Label.TextProperty, "RecordDisplayDate");
                    row.Children.Add(name);
                    row.Children.Add(date);
                    return row;
                })
            };
            // Set after the view is created, so it binds against whatever BindingContext the host
            // later gives this view.
            _results.SetBinding(ItemsView.ItemsSourceProperty, "SearchResults");
            Content = _results;
        }

        public Color CollectionViewBackgroundColor
        {
            get => (Color)GetValue(CollectionViewBackgroundColorProperty);
            set => SetValue(CollectionViewBackgroundColorProperty, value);
        }
    }
}
