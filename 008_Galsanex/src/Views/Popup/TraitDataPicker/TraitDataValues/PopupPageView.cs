/*
 * Builds the popup page in code with the Xamarin Community Toolkit markup helpers. It stacks a
 * question header, the attachment list above the text renderers, descriptive text and a two-column
 * rating grid from top to bottom. Every part binds by property name, so the binding context must
 * expose the popup page view model's properties.
 */
using Mvvm;
using Mvvm.Views.Popup.ListPicker;

using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;

using Xamarin.CommunityToolkit.Markup;
using Xamarin.Forms;

namespace Galsanex.Views.Popup.TraitDataPicker.TraitDataValues
{
    class PopupPageView : PopupView<PopupPageViewModel>
    {
        public PopupPageView()
        {
            // Creating the renderer here runs its width-based image sizing at the moment this view
            // is built.
            var attachmentListView = new AttachmentListRenderer()
                    .Margins(left: 15);

			var questionHeader =
				new Label()
					.Margins(left: 15, right: 15)
					.FontSize(15)
					.TextColor(Color.Black)
					.Bind(Label.TextProperty, nameof(PopupPageViewModel.QuestionHeader));

            // Bind with only a path targets the control's default bindable property, which for a
            // CollectionView is ItemsSource; the template selector picks a template for each
            // renderer item.
            var renderers =
                    new CollectionView
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        ItemTemplate = new ViewDataTemplateSelector()
                    }.Margins(left: 15, right: 15)
                     .Bind(nameof(PopupPageViewModel.Renderers));

			var attachmentsAndTextRenderers =
					new StackLayout
					{
						HorizontalOptions = LayoutOptions.Start,
						VerticalOptions = LayoutOptions.Start,
						Orientation = StackOrientation.Vertical,
						Children =
						{
							// Order matters, first attachments, then text
							attachmentListView,
							renderers
						}
					};

			// Ratings fill a vertical grid two items wide, with 15 units between columns.
			var ratingView =
				new RatingView
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					ItemsLayout = new GridItemsLayout(2, ItemsLayoutOrientation.Vertical)
					{
						HorizontalItemSpacing = 15
					},
				}.Bind(nameof(PopupPageViewModel.Ratings));

			var descriptiveText =
				new Label()
					.Margin(15)
					.FontSize(15)
					.TextColor(Color.Black)
					.Bind(Label.TextProperty, nameof(PopupPageViewModel.DescriptiveText));

            Content = Common.Views.ViewWrappers.Vertical
            (
                questionHeader,
                attachmentsAndTextRenderers,
                descriptiveText,
                ratingView
            );
        }
	}
}
