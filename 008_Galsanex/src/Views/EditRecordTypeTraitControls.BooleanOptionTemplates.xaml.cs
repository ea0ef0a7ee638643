/*
 * Builds three Xamarin.Forms data templates in code, each a factory that creates new controls
 * every time the template is inflated. Two pair a check box with a caption and a smaller hint
 * line; the third is a single entry field. Binding paths come from nameof, so they resolve against
 * whatever binding context each generated view receives.
 */
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        private static DataTemplate CreateAllowMultiSelectTemplate()
        {
            return new DataTemplate(() =>
            {
                var checkBox = new CheckBox();
                checkBox.SetBinding(CheckBox.IsCheckedProperty, nameof(AllowMultiSelectConfigurationControl.IsMultiSelect));

                // Zero spacing keeps the caption and its hint tightly stacked, and centering lines
                // the pair up with the check box beside it.
                var textLayout = new StackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center
                };
                textLayout.Children.Add(new Label { Text = "Is multi select" });
                textLayout.Children.Add(new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    Text = "Allow multiple items to be selected"
                });

                // Horizontal orientation puts the check box to the left of the text block.
                var layout = new StackLayout { Orientation = StackOrientation.Horizontal };
                layout.Children.Add(checkBox);
                layout.Children.Add(textLayout);
                return layout;
            });
        }

        private static DataTemplate CreateAllowUserEditsTemplate()
        {
            return new DataTemplate(() =>
            {
                var checkBox = new CheckBox();
                // Only the add permission is bound here, so the check box toggles UserCanAdd on
                // the bound item.
                checkBox.SetBinding(CheckBox.IsCheckedProperty, nameof(AllowUserEditsConfigurationControl.UserCanAdd));

                var textLayout = new StackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center
                };
                textLayout.Children.Add(new Label { Text = "Allow add" });
                textLayout.Children.Add(new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    Text = "Allow users to add new items to the list of options"
                });

                var layout = new StackLayout { Orientation = StackOrientation.Horizontal };
                layout.Children.Add(checkBox);
                layout.Children.Add(textLayout);
                return layout;
            });
        }

        private static DataTemplate CreateBooleanOptionTemplate()
        {
            return new DataTemplate(() =>
            {
                // Thickness(0, 10) gives no left or right margin and 10 units above and below the
                // entry.
                var entry = new EntryView
                {
                    Margin = new Thickness(0d, 10d)
                };
                entry.SetValue(EntryView.FontSizeProperty, 16d);
                // The placeholder shows the item's Header, which labels the field while its text
                // is empty.
                entry.SetBinding(EntryView.PlaceholderProperty, nameof(BooleanOptionControl.Header));
                // Text binds to Value, so typing in the entry updates that property when the
                // binding runs two-way.
                entry.SetBinding(EntryView.TextProperty, nameof(BooleanOptionControl.Value));
                return entry;
            });
        }
    }
}
