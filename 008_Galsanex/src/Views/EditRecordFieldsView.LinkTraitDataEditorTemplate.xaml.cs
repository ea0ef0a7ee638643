/*
 * Builds the data template that displays a link-type trait value for editing: a help label sits
 * above a horizontal row of four icon buttons, and the whole layout is wrapped in a
 * TraitDataInputContentControl. Bindings resolve against each item's binding context; the
 * description text is reached through its Parent. Button visibility comes from bound flags, so the
 * clear and view buttons share one switch.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Mvvm;

using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.Views.Controls;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        // Template for a LinkTraitDataEditor: help text plus find/create/clear/view buttons.
        private static DataTemplate CreateLinkTraitDataEditorTemplate()
        {
            // The factory lambda runs each time the template is inflated, so every item gets its
            // own label, buttons and layouts and no control instance is shared between items.
            return new DataTemplate(() =>
            {
                var descriptionLabel = new Label
                {
                    StyleClass = new List<string> { "HelpTextLabel" }
                };
                // Both label paths go through Parent, so description text and its visibility come
                // from the object above the bound context, not from the context itself.
                descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, "Parent.ShowDescription");
                descriptionLabel.SetBinding(Label.TextProperty, "Parent.Description");

                var findExistingButton = new IconButton();
                // Command and visibility are bound per item, while the icon and caption are fixed
                // values set once.
                findExistingButton.SetBinding(TouchButton.CommandProperty, "ShowSearchDialogCommand");
                findExistingButton.SetValue(IconButton.IconProperty, AppIcon.Search);
                findExistingButton.SetBinding(TouchButton.IsVisibleProperty, "ShowFindExistingButton");
                findExistingButton.SetValue(LabelButton.LabelTextProperty, "Find existing");

                var createNewButton = new IconButton();
                createNewButton.SetBinding(TouchButton.CommandProperty, "NewRecordCommand");
                createNewButton.SetValue(IconButton.IconProperty, AppIcon.Plus);
                createNewButton.SetBinding(TouchButton.IsVisibleProperty, "ShowCreateNewButton");
                createNewButton.SetValue(LabelButton.LabelTextProperty, "Create new");

                var clearSelectedButton = new IconButton
                {
                    Margin = new Thickness(0, 0, 2, 0)
                };
                // Clear and view both bind visibility to HasSelected, so they appear and disappear
                // together; the clear button's right margin of 2 and the view button's horizontal
                // margin of 2 leave a 4-unit gap between them.
                clearSelectedButton.SetBinding(TouchButton.CommandProperty, "ClearSelectedCommand");
                clearSelectedButton.SetValue(IconButton.IconProperty, AppIcon.Close);
                clearSelectedButton.SetValue(IconButton.IconSizeProperty, 15d);
                clearSelectedButton.SetBinding(TouchButton.IsVisibleProperty, "HasSelected");

                var viewSelectedButton = new IconButton
                {
                    Margin = new Thickness(2, 0)
                };
                viewSelectedButton.SetBinding(TouchButton.CommandProperty, "ViewSelectedCommand");
                // The view button's icon, colour and caption are all read from SelectedRecord, so
                // the button shows the linked record itself rather than a fixed label.
                viewSelectedButton.SetBinding(IconButton.IconProperty, "SelectedRecord.Icon");
                viewSelectedButton.SetBinding(IconButton.IconColorProperty, "SelectedRecord.Color");
                viewSelectedButton.SetValue(IconButton.IconPositionProperty, IconPosition.Left);
                viewSelectedButton.SetValue(IconButton.IconSizeProperty, 15d);
                viewSelectedButton.SetBinding(TouchButton.IsVisibleProperty, "HasSelected");
                viewSelectedButton.SetValue(LabelButton.LabelFontSizeProperty, 12d);
                viewSelectedButton.SetBinding(LabelButton.LabelTextProperty, "SelectedRecord.RecordName");

                var buttonRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                // The order of these Add calls sets the left-to-right order of the buttons: find,
                // create, clear, then view.
                buttonRow.Children.Add(findExistingButton);
                buttonRow.Children.Add(createNewButton);
                buttonRow.Children.Add(clearSelectedButton);
                buttonRow.Children.Add(viewSelectedButton);

                // A default StackLayout stacks vertically, placing the help label above the button
                // row.
                var inputLayout = new StackLayout();
                inputLayout.Children.Add(descriptionLabel);
                inputLayout.Children.Add(buttonRow);

                // The content control, not the inner layout, is the template's root, and the
                // layout is assigned to it through its InputControl property.
                var contentControl = new TraitDataInputContentControl();
                contentControl.SetValue(TraitDataInputContentControl.InputControlProperty, inputLayout);
                return contentControl;
            });
        }
    }
}
