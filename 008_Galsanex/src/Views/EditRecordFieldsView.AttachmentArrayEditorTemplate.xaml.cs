/*
 * Builds the template that renders an attachment array editor: a help label, a wrapping row of
 * three action buttons and a wrapping list of attachment items, stacked inside a
 * TraitDataInputContentControl. All bindings resolve against the template's binding context: the
 * attachments list and the three commands by name, and the description text and its visibility
 * through its Parent.
 */
using System.Collections.Generic;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	public partial class EditRecordFieldsView : ContentView
	{
		// Template for an AttachmentArrayEditor.
		private DataTemplate CreateAttachmentArrayEditorTemplate ()
		{
			// The factory runs for each templated item, so every editor gets its own set of
			// controls.
			return new DataTemplate (() =>
			{
				var inputControl = new TraitDataInputContentControl ();

				var stack = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					IsClippedToBounds = true
				};

				var helpTextLabel = new Label ();
				helpTextLabel.SetBinding (Label.TextProperty, "Parent.Description");
				helpTextLabel.SetBinding (VisualElement.IsVisibleProperty, "Parent.ShowDescription");
				helpTextLabel.StyleClass = new List<string> { "HelpTextLabel" };
				stack.Children.Add (helpTextLabel);

				var buttonsLayout = new FlexLayout
				{
					Direction = FlexDirection.Row,
					Wrap = FlexWrap.Wrap,
					JustifyContent = FlexJustify.Start,
					AlignItems = FlexAlignItems.Start,
					AlignContent = FlexAlignContent.SpaceAround
				};
				buttonsLayout.Children.Add (CreateAttachmentButton (AppIcon.Camera, StringResources.CapturePhoto, "CapturePhotoCommand"));
				buttonsLayout.Children.Add (CreateAttachmentButton (AppIcon.Image, "Pick Photo", "PickPhotoCommand"));
				buttonsLayout.Children.Add (CreateAttachmentButton (AppIcon.FolderOpen, "Browse", "PickFileCommand"));
				stack.Children.Add (buttonsLayout);

				var attachmentsLayout = new FlexLayout
				{
					AlignItems = FlexAlignItems.Start
				};
				// BindableLayout adds one child per entry in Attachments, built from the item
				// template set just below.
				attachmentsLayout.SetBinding (BindableLayout.ItemsSourceProperty, "Attachments");
				attachmentsLayout.Direction = FlexDirection.Row;
				attachmentsLayout.JustifyContent = FlexJustify.Start;
				attachmentsLayout.Wrap = FlexWrap.Wrap;
				BindableLayout.SetItemTemplate (attachmentsLayout, CreateAttachmentItemTemplate ());
				stack.Children.Add (attachmentsLayout);

				inputControl.SetValue (TraitDataInputContentControl.InputControlProperty, stack);
				return inputControl;
			});
		}

		private static IconButton CreateAttachmentButton (AppIcon icon, string labelText, string commandPath)
		{
			var button = new IconButton
			{
				Margin = new Thickness (0, 0, 7, 7)
			};
			button.SetValue (IconButton.IconProperty, icon);
			// On iOS the icon is shrunk to 17; other platforms keep the IconButton default.
			if (Device.RuntimePlatform == Device.iOS)
				button.IconSize = 17;
			button.SetValue (LabelButton.LabelTextProperty, labelText);
			// The path is resolved on the button's inherited binding context, so the editor must
			// expose a command with this name.
			button.SetBinding (TouchButton.CommandProperty, commandPath);
			return button;
		}
	}
}
