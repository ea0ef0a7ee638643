/*
 * Builds the record details screen in code: a header row, created and updated timestamps, a
 * wrapping flex of trait data, map and location views, a navigate button, and stacks for related
 * data, attachments and linkable records, all inside a scroll view. Every child binds by path to
 * the inherited binding context, which is expected to expose RecordDetailsScreenViewModel members
 * and a ContextRecord. A nested converter turns the record's hex color string into a Color for the
 * header frame and form name label.
 */
using System;
using System.Globalization;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.Model;
using Galsanex.Services.Navigation;

namespace Galsanex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RecordDetailsView : ContentView
	{
        /// <summary>
        /// The registered callback OnInnerPaddingPropertyChanged runs whenever the value changes;
        /// the default is an all-zero Thickness.
        /// </summary>
        public static readonly BindableProperty InnerPaddingProperty = BindableProperty.Create(nameof(InnerPadding), typeof(Thickness), typeof(RecordDetailsView), default(Thickness), BindingMode.TwoWay, null, OnInnerPaddingPropertyChanged);

        private void InitializeLayout()
        {
            // One stateless converter instance is shared by both color bindings below.
            var colorConverter = new HexColorConverter();

            var viewButton = new Button();
            viewButton.SetBinding(Button.CommandProperty, nameof(RecordDetailsScreenViewModel.ViewCommand));
            // The view button is shown only while the view model reports IsDialog as true.
            viewButton.SetBinding(IsVisibleProperty, nameof(RecordDetailsScreenViewModel.IsDialog));

            var iconView = new ContentView();
            // Rebinding this view's context to Icon makes anything placed inside it resolve paths
            // against the icon object rather than the screen.
            iconView.SetBinding(BindingContextProperty, nameof(RecordDetailsScreenViewModel.Icon));

            var iconFrame = new Frame { Content = iconView };
            // If the record's Color is null or empty, the frame falls back to Color.Default
            // instead of failing to parse.
            iconFrame.SetBinding(BackgroundColorProperty, new Binding("ContextRecord.Color", converter: colorConverter));

            var formNameLabel = new Label();
            formNameLabel.SetBinding(Label.TextProperty, "ContextRecord.FormName");
            formNameLabel.SetBinding(Label.TextColorProperty, new Binding("ContextRecord.Color", converter: colorConverter));

            var header = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { iconFrame, formNameLabel, viewButton }
            };

            var createdLabel = new Label();
            createdLabel.SetBinding(Label.TextProperty, "ContextRecord.DisplayCreated");

            var updatedLabel = new Label();
            updatedLabel.SetBinding(Label.TextProperty, "ContextRecord.DisplayUpdated");
            // Hides the updated line when it would just repeat the created time.
            updatedLabel.SetBinding(IsVisibleProperty, "ContextRecord.IsUpdatedDifferentFromCreated");

            TraitDataFlex = new FlexLayout { Wrap = FlexWrap.Wrap };
            TraitDataFlex.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(nameof(RecordDetailsScreenViewModel.TraitData), BindingMode.TwoWay));

            var mapView = new ContentView();
            mapView.SetBinding(BindingContextProperty, new Binding(nameof(RecordDetailsScreenViewModel.GeoTraitsMapViewModel), BindingMode.TwoWay));

            var locationView = new ContentView();
            // This path starts at the screen context, since locationView is a sibling of mapView
            // and does not inherit mapView's rebound context.
            locationView.SetBinding(BindingContextProperty, new Binding("GeoTraitsMapViewModel.CurrentLocation", BindingMode.TwoWay));

            var navigateButton = new Button();
            navigateButton.SetBinding(Button.CommandProperty, "GeoTraitsMapViewModel.NavigateCommand");

            var relatedDataStack = new StackLayout();
            relatedDataStack.SetBinding(IsVisibleProperty, nameof(RecordDetailsScreenViewModel.HasRelatedData));
            relatedDataStack.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(nameof(RecordDetailsScreenViewModel.RelatedData), BindingMode.TwoWay));

            var attachmentsStack = new StackLayout();
            attachmentsStack.SetBinding(IsVisibleProperty, nameof(RecordDetailsScreenViewModel.HasAttachments));
            attachmentsStack.SetBinding(BindableLayout.ItemsSourceProperty, nameof(RecordDetailsScreenViewModel.Attachments));

            var linkableRecordsStack = new StackLayout();
            linkableRecordsStack.SetBinding(IsVisibleProperty, nameof(RecordDetailsScreenViewModel.HasLinkableRecords));
            linkableRecordsStack.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(nameof(RecordDetailsScreenViewModel.LinkableRecords), BindingMode.TwoWay));

            // The order of Children sets the top-to-bottom order on screen.
            MainStack = new StackLayout
            {
                Children =
                {
                    header,
                    createdLabel,
                    updatedLabel,
                    TraitDataFlex,
                    mapView,
                    locationView,
                    navigateButton,
                    relatedDataStack,
                    attachmentsStack,
                    linkableRecordsStack
                }
            };

            // Wrapping the stack lets long trait, attachment and record lists scroll instead of
            // being clipped.
            ScrollView = new ScrollView { Content = MainStack };
            Content = ScrollView;
        }

        private sealed class HexColorConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // For example, "#FF0000" yields red; a non-string, null or empty value yields
                // Color.Default.
                return value is string hex && !string.IsNullOrEmpty(hex) ? Color.FromHex(hex) : Color.Default;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Turns a Color back into its hex string form; any other value gives null.
                return value is Color color ? color.ToHex() : null;
            }
        }
	}
}
