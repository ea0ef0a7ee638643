/*
 * Builds the visual tree for one attachment tile in code. The tile is a rounded button with
 * theme-dependent colors and an action sheet of preview, open and share commands. Its content is a
 * stack that shows either a thumbnail or a file-type icon above the file name. Every binding uses
 * a relative path, so it resolves against whatever binding context the tile receives. Resource
 * keys are resolved through parentValues first and then application resources, so parentValues
 * must be assigned before LoadDataTemplate runs.
 */
#nullable disable

using System.Linq;
using System.Runtime.CompilerServices;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Controls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class RecordDetailsView : ContentView
    {
        private sealed partial class AttachmentTileTemplate
        {
            /// <summary>
            /// Searched in array order by FindResource. Only entries that are VisualElement are
            /// consulted, and the array itself must not be null when a lookup runs.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                var tile = new ContentButton();
                tile.SetValue(TouchButton.PaddingProperty, new Thickness(6d));
                // SetOnAppTheme switches between the light and dark values as the app theme
                // changes. The border uses the same surface colors as the background, so it blends
                // into the fill.
                tile.SetOnAppTheme<object>(TouchButton.BackgroundColorProperty, FindResource("LightSurfaceColor"), FindResource("DarkSurfaceColor"));
                tile.SetOnAppTheme<object>(TouchButton.BorderColorProperty, FindResource("LightSurfaceColor"), FindResource("DarkSurfaceColor"));
                tile.SetValue(TouchButton.CornerRadiusProperty, 6d);
                tile.VerticalOptions = LayoutOptions.Fill;
                tile.WidthRequest = 100d;

                var actionSheet = new ActionSheetBehavior();

                var previewItem = new ActionSheetItem();
                previewItem.SetBinding(ActionSheetItem.CommandProperty, new Binding("PreviewCommand"));
                previewItem.SetValue(ActionSheetItem.IconProperty, AppIcon.Export);
                previewItem.SetValue(ActionSheetItem.LabelProperty, StringResources.Preview);
                // Preview and open appear only when their bound command exists and can execute.
                // The share item sets no visibility, so it keeps the default that ActionSheetItem
                // defines.
                previewItem.SetValue(ActionSheetItem.VisibilityProperty, ButtonVisibility.HasCommandAndCanExecute);
                actionSheet.Items.Add(previewItem);

                var openItem = new ActionSheetItem();
                openItem.SetBinding(ActionSheetItem.CommandProperty, new Binding("ViewCommand"));
                openItem.SetValue(ActionSheetItem.IconProperty, AppIcon.OpenFile);
                openItem.SetValue(ActionSheetItem.LabelProperty, StringResources.Open);
                openItem.SetValue(ActionSheetItem.VisibilityProperty, ButtonVisibility.HasCommandAndCanExecute);
                actionSheet.Items.Add(openItem);

                var shareItem = new ActionSheetItem();
                shareItem.SetBinding(ActionSheetItem.CommandProperty, new Binding("ShareCommand"));
                shareItem.SetValue(ActionSheetItem.IconProperty, AppIcon.Share);
                shareItem.SetValue(ActionSheetItem.LabelProperty, StringResources.Share);
                actionSheet.Items.Add(shareItem);

                tile.Behaviors.Add(actionSheet);

                var stack = new StackLayout
                {
                    Spacing = 0d,
                };

                // Turns the bound Thumbnail buffer into an image source for the Image below.
                var thumbnailSource = new ByteBufferImageSource();
                thumbnailSource.SetBinding(ByteBufferImageSource.BufferProperty, new Binding("Thumbnail"));

                var thumbnail = new Image
                {
                    Aspect = Aspect.AspectFit,
                    HeightRequest = 60d,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    WidthRequest = 60d,
                    Source = thumbnailSource,
                };
                // The thumbnail and the icon grid both key off HasThumbnail. The grid reads it
                // through InvertedBoolConverter, so with an inverting converter only one of the
                // two is shown.
                thumbnail.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasThumbnail"));
                stack.Children.Add(thumbnail);

                var iconGrid = new Grid
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                };
                iconGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasThumbnail", converter: (IValueConverter)FindResource("InvertedBoolConverter")));

                var fileIcon = new AppIconView();
                fileIcon.SetValue(Image.AspectProperty, Aspect.AspectFit);
                // The icon is chosen from the file name through a converter, so it updates
                // whenever FileName changes.
                fileIcon.SetBinding(AppIconView.IconProperty, new Binding("FileName", converter: (IValueConverter)FindResource("FileExtensionToAppIconConverter")));
                fileIcon.SetValue(AppIconView.IconSizeProperty, 36d);
                iconGrid.Children.Add(fileIcon);
                stack.Children.Add(iconGrid);

                // Micro font with at most two lines and tail truncation keeps long names inside
                // the 100-unit tile width.
                var fileNameLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 2,
                    VerticalOptions = LayoutOptions.End,
                };
                fileNameLabel.SetBinding(Label.TextProperty, new Binding("FileName"));
                stack.Children.Add(fileNameLabel);

                // The stack becomes the button's content only after all its children are added.
                tile.SetValue(ContentButton.ContentProperty, stack);
                return tile;
            }

            /// <summary>
            /// Returns the value from the first visual parent whose own Resources holds the key.
            /// For example, if parentValues holds a page and then a view and both define
            /// LightSurfaceColor, the page's value wins. If no parent has the key, it falls back to
            /// the application dictionary's indexer, which throws when the key is absent.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var parent in parentValues.OfType<VisualElement>())
                {
                    // Resources can be null on an element, so it is checked before the lookup.
                    if (parent.Resources != null && parent.Resources.TryGetValue(key, out var value))
                    {
                        return value;
                    }
                }

                return Application.Current.Resources[key];
            }
        }
    }
}
