/*
 * Builds, in code, the views for two trait editors: a numeric entry with two step buttons, and a
 * picker of default-value strategies. Each loader returns new controls bound by property-name
 * strings, which resolve against whatever binding context the views later receive. The
 * default-value loader hands the two label loaders to the picker as its item templates.
 */
using Xamarin.Forms ;
using Xamarin.Forms.Xaml ;

using Galsanex.Model ;
using Galsanex.Properties ;
using Galsanex.Views.Controls ;
using Galsanex.ViewModel ;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        /// <summary>
        /// Returns a new tree on each call; its bindings expect a context exposing Header, Value,
        /// IncrementCommand and DecrementCommand.
        /// </summary>
        private static object LoadNumericTraitTemplate ( )
        {
            var entry = new EntryView
            {
                Margin = new Thickness ( 0.0, 10.0 ),
                FontSize = 16,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Numeric
            } ;
            // The header appears as placeholder text, so it is shown only while the entry is
            // empty.
            entry.SetBinding ( EntryView.PlaceholderProperty, nameof ( NumericMetaDataControl.Header ) ) ;
            entry.SetBinding ( EntryView.TextProperty, nameof ( NumericMetaDataControl.Value ) ) ;

            var incrementButton = new IconButton { CornerRadius = 20, HeightRequest = 40, Icon = AppIcon.ArrowBack, VerticalOptions = LayoutOptions.Center, WidthRequest = 40 } ;
            // Neither button sets a CommandParameter, so each command acts on the bound context
            // alone.
            incrementButton.SetBinding ( TouchButton.CommandProperty, nameof ( NumericMetaDataControl.IncrementCommand ) ) ;

            var decrementButton = new IconButton { CornerRadius = 20, HeightRequest = 40, Icon = AppIcon.ArrowForward, VerticalOptions = LayoutOptions.Center, WidthRequest = 40 } ;
            decrementButton.SetBinding ( TouchButton.CommandProperty, nameof ( NumericMetaDataControl.DecrementCommand ) ) ;

            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    entry,
                    incrementButton,
                    decrementButton
                }
            } ;
        }

        // One default-value strategy of the picker's list: its display name.
        private object LoadStrategyItemTemplate ( )
        {
            var label = new Label { VerticalOptions = LayoutOptions.Center } ;
            label.SetBinding ( Label.TextProperty, nameof ( DefaultValueMetaDataOptions.DefaultValueStrategyViewModel.DisplayName ) ) ;
            return label ;
        }

        // The picker's chosen strategy: the display name of its SelectedItem.
        private object LoadSelectedStrategyItemTemplate ( )
        {
            var label = new Label { VerticalOptions = LayoutOptions.Center } ;
            // The path reaches through the context's SelectedItem, so this label binds to the
            // object holding the selection, not to a strategy itself as the item template does.
            label.SetBinding ( Label.TextProperty, "SelectedItem." + nameof ( DefaultValueMetaDataOptions.DefaultValueStrategyViewModel.DisplayName ) ) ;
            return label ;
        }

        private object LoadDefaultValueTraitTemplate ( )
        {
            var selector = new PickListSelector
            {
                Header = StringResources.DefaultValue
            } ;
            // Both bindings resolve against the same options object, which the selector inherits
            // from the StackLayout's binding context.
            selector.SetBinding ( PickListSelector.ItemsSourceProperty, nameof ( DefaultValueMetaDataOptions.SelectableStrategies ) ) ;
            selector.SetBinding ( PickListSelector.SelectedItemProperty, nameof ( DefaultValueMetaDataOptions.SelectedStrategy ) ) ;
            // Each DataTemplate calls its loader whenever the picker builds a view, so every item
            // gets its own label instead of sharing one.
            selector.ItemTemplate = new DataTemplate ( LoadStrategyItemTemplate ) ;
            selector.SelectedItemTemplate = new DataTemplate ( LoadSelectedStrategyItemTemplate ) ;

            return new StackLayout
            {
                Children =
                {
                    selector
                }
            } ;
        }
    }
}
