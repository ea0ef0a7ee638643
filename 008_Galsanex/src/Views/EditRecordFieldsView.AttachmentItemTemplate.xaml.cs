/*
 * Builds in code the data template for one attachment tile in EditRecordFieldsView: a 90 by 90
 * ContentButton holding a stacked thumbnail, file-type icon and file name, with an
 * ActionSheetBehavior attached that carries five command entries. All changing values come from
 * bindings on each item's binding context (FileName, Thumbnail, HasThumbnail and the command
 * properties), and CreateActionSheetItem builds each entry.
 */
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private DataTemplate CreateAttachmentItemTemplate()
        {
            // The factory lambda runs for each item the template produces, so every tile gets its
            // own behavior, bindings and views and none are shared between items.
            return new DataTemplate(() =>
            {
                var actionSheet = new ActionSheetBehavior();
                actionSheet.SetBinding(ActionSheetBehavior.HeaderTextProperty, "FileName");
                // Preview, Open and Delete get HasCommandAndCanExecute while Share and Rename get
                // Always; each item keeps that value for the behavior to apply.
                actionSheet.Items.Add(CreateActionSheetItem("PreviewCommand", AppIcon.Preview, StringResources.Preview, ButtonVisibility.HasCommandAndCanExecute));
                actionSheet.Items.Add(CreateActionSheetItem("ViewCommand", AppIcon.Open, StringResources.Open, ButtonVisibility.HasCommandAndCanExecute));
                actionSheet.Items.Add(CreateActionSheetItem("ShareCommand", AppIcon.Share, StringResources.Share, ButtonVisibility.Always));
                actionSheet.Items.Add(CreateActionSheetItem("RenameAndSaveCommand", AppIcon.Rename, StringResources.Rename, ButtonVisibility.Always));
                actionSheet.Items.Add(CreateActionSheetItem("DeleteCommand", AppIcon.Delete, StringResources.Delete, ButtonVisibility.HasCommandAndCanExecute));

                // The image source takes its data from the item's Thumbnail buffer through a
                // bindable property, so it follows changes to that buffer.
                var thumbnailSource = new ByteBufferImageSource();
                thumbnailSource.SetBinding(ByteBufferImageSource.BufferProperty, "Thumbnail");

                var thumbnail = new Image
                {
                    Aspect = Aspect.AspectFit,
                    WidthRequest = 70d,
                    HeightRequest = 60d,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Source = thumbnailSource
                };
                thumbnail.SetBinding(VisualElement.IsVisibleProperty, "HasThumbnail");

                var fileIcon = new AppIconView();
                fileIcon.SetValue(Image.AspectProperty, Aspect.AspectFit);
                // The icon is chosen from the file name by the FileExtensionToAppIconConverter
                // resource, so it updates whenever FileName changes.
                fileIcon.SetBinding(AppIconView.IconProperty, new Binding("FileName", converter: (IValueConverter)FindResource("FileExtensionToAppIconConverter")));
                fileIcon.SetValue(AppIconView.IconSizeProperty, 32d);

                var iconGrid = new Grid
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // Both the thumbnail and this grid bind to HasThumbnail, this one through
                // InvertedBoolConverter, so one flag switches between the two.
                iconGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasThumbnail", converter: (IValueConverter)FindResource("InvertedBoolConverter")));
                iconGrid.Children.Add(fileIcon);

                // The label is 80 wide inside a 90-wide button; a long name wraps to at most two
                // lines and is then shortened in the middle, keeping its start and extension.
                var fileNameLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.MiddleTruncation,
                    MaxLines = 2,
                    VerticalOptions = LayoutOptions.End,
                    WidthRequest = 80d
                };
                fileNameLabel.SetBinding(Label.TextProperty, "FileName");

                var content = new StackLayout
                {
                    Margin = new Thickness(2d),
                    Spacing = 0d
                };
                content.Children.Add(thumbnail);
                content.Children.Add(iconGrid);
                content.Children.Add(fileNameLabel);

                var button = new ContentButton
                {
                    Margin = new Thickness(2d),
                    HeightRequest = 90d,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    WidthRequest = 90d
                };
                // Zero padding lets the stack, with its own 2-unit margin, use the whole button
                // area.
                button.SetValue(TouchButton.PaddingProperty, new Thickness(0d));
                button.Behaviors.Add(actionSheet);
                button.SetValue(ContentButton.ContentProperty, content);
                return button;
            });
        }

        /// <summary>
        /// The command is bound by path to the item's binding context, while icon, label and
        /// visibility are fixed values.
        /// </summary>
        private static ActionSheetItem CreateActionSheetItem(string commandPath, AppIcon icon, string label, ButtonVisibility visibility)
        {
            var item = new ActionSheetItem();
            item.SetBinding(ActionSheetItem.CommandProperty, commandPath);
            item.SetValue(ActionSheetItem.IconProperty, icon);
            item.SetValue(ActionSheetItem.LabelProperty, label);
            item.SetValue(ActionSheetItem.VisibilityProperty, visibility);
            return item;
        }
    }
}
