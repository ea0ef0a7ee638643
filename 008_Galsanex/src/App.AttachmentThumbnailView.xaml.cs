/*
 * Builds an attachment tile whose content is picked by two data triggers on the bound item's
 * HasThumbnail. When true, it shows a 60x60 image drawn from the Thumbnail byte buffer. When
 * false, it shows an app icon chosen from the FileName extension, above the file name cut to two
 * lines. The view reads FileName, Thumbnail and HasThumbnail from its binding context. It needs
 * the FileExtensionToAppIconConverter and InverseBool resources to exist when this method runs.
 */
using Galsanex.Views;
using Xamarin.Forms;

namespace Galsanex {
	public partial class App {
		internal ContentView CreateAttachmentThumbnailView() {
			var thumbnailSource = new ByteBufferImageSource();
			thumbnailSource.SetBinding(ByteBufferImageSource.BufferProperty, "Thumbnail");

			var thumbnailImage = new Image {
				Margin = new Thickness(0, 0, 6, 3),
				Aspect = Aspect.AspectFit,
				HeightRequest = 60,
				HorizontalOptions = LayoutOptions.Start,
				WidthRequest = 60,
				Source = thumbnailSource
			};
			thumbnailImage.SetBinding(VisualElement.IsVisibleProperty, "HasThumbnail");

			var withThumbnailTrigger = new DataTrigger(typeof(ContentView)) {
				Binding = new Binding("HasThumbnail"),
				Value = "True"
			};
			// When HasThumbnail matches, this setter replaces the whole Content with the image.
			// The same image instance comes back each time the value flips.
			withThumbnailTrigger.Setters.Add(new Setter { Property = ContentView.ContentProperty, Value = thumbnailImage });

			var appIcon = new AppIconView();
			appIcon.SetBinding(AppIconView.IconProperty, new Binding("FileName", converter: (IValueConverter)Resources["FileExtensionToAppIconConverter"]));
			appIcon.SetValue(AppIconView.IconSizeProperty, 24d);
			appIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasThumbnail", converter: (IValueConverter)Resources["InverseBool"]));

			var fileNameLabel = new Label {
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				HorizontalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.TailTruncation,
				MaxLines = 2,
				WidthRequest = 60
			};
			fileNameLabel.SetBinding(Label.TextProperty, "FileName");

			var iconLayout = new StackLayout {
				Margin = new Thickness(0, 0, 6, 3),
				HeightRequest = 60,
				Orientation = StackOrientation.Vertical,
				Spacing = 0,
				WidthRequest = 60
			};
			iconLayout.Children.Add(appIcon);
			iconLayout.Children.Add(fileNameLabel);

			var withoutThumbnailTrigger = new DataTrigger(typeof(ContentView)) {
				Binding = new Binding("HasThumbnail"),
				Value = "False"
			};
			// The false case swaps in the icon-and-name stack. If neither trigger matches, as
			// before a binding context is set, Content stays null.
			withoutThumbnailTrigger.Setters.Add(new Setter { Property = ContentView.ContentProperty, Value = iconLayout });

			var style = new Style(typeof(ContentView));
			style.Triggers.Add(withThumbnailTrigger);
			style.Triggers.Add(withoutThumbnailTrigger);

			return new ContentView { Style = style };
		}
	}
}
