/*
 * Builds a reusable data template for the relationship field options panel. Each row pairs a check
 * box with a label, and the check boxes are bound by property name to the options view model. The
 * first two rows also carry a smaller description line. A third row for completing a task is shown
 * or hidden through its own binding.
 */
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        private static DataTemplate CreateRelationshipFieldOptionsTemplate()
        {
            // The factory lambda runs every time the template creates content, so each item gets
            // its own controls and bindings and no view is shared.
            return new DataTemplate(() =>
            {
                var root = new StackLayout
                {
                    Margin = new Thickness(0d, 6d)
                };

                root.Children.Add(CreateOptionRow(
                    nameof(RelationshipFieldOptionsViewModel.NewOnly),
                    "New Only",
                    "Related records must be newly created. Prevent linking to existing records."));

                root.Children.Add(CreateOptionRow(
                    nameof(RelationshipFieldOptionsViewModel.ExistingOnly),
                    "Existing Only",
                    "Only allow relationships to existing records."));

                var taskRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                // Binding the whole row's visibility hides both the check box and its label
                // together when task options don't apply.
                taskRow.SetBinding(VisualElement.IsVisibleProperty, nameof(RelationshipFieldOptionsViewModel.ShowTaskOptions));

                var completesTask = new CheckBox();
                completesTask.SetBinding(CheckBox.IsCheckedProperty, nameof(RelationshipFieldOptionsViewModel.CompletesTask));
                taskRow.Children.Add(completesTask);
                taskRow.Children.Add(new Label { Text = "Completes Task" });

                root.Children.Add(taskRow);
                return root;
            });
        }

        /// <summary>
        /// The path is resolved against the binding context the row inherits, so nameof only
        /// supplies the name and nothing checks it against a type.
        /// </summary>
        private static View CreateOptionRow(string path, string title, string description)
        {
            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            var checkBox = new CheckBox();
            checkBox.SetBinding(CheckBox.IsCheckedProperty, path);
            row.Children.Add(checkBox);

            // Zero spacing keeps the description tight under its title, and centring aligns the
            // pair with the check box.
            var texts = new StackLayout
            {
                Spacing = 0d,
                VerticalOptions = LayoutOptions.Center
            };
            texts.Children.Add(new Label { Text = title });
            texts.Children.Add(new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                Text = description
            });
            row.Children.Add(texts);

            return row;
        }
    }
}
