/*
 * Builds the row template for a cascading selection list: each row is a two-column grid with a
 * small "select all" or "deselect all" label on the left and a check box on the right. Both
 * controls read Level, IsGroup, IsSelectable and IsSelected from the row's binding context, and
 * data triggers switch the label's visibility and text as those values change.
 */
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public partial class CascadingSelectionItemView : ContentView
    {
        private static DataTemplate CreateItemTemplate()
        {
            // The factory lambda runs once for each row, so every row gets its own grid, label and
            // triggers.
            return new DataTemplate(() =>
            {
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());

                // The label starts hidden and becomes visible only through the triggers below.
                Label selectAllLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    HorizontalTextAlignment = TextAlignment.End,
                    IsVisible = false,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(selectAllLabel, 0);

                // The Level trigger is the only one here that makes the label visible, for rows
                // whose Level matches "0".
                DataTrigger topLevelTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("Level"),
                    Value = "0"
                };
                topLevelTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
                selectAllLabel.Triggers.Add(topLevelTrigger);

                // This trigger and the IsSelectable one both set IsVisible to false, so the label
                // is hidden for rows that are not groups or cannot be selected.
                DataTrigger notGroupTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("IsGroup"),
                    Value = "False"
                };
                notGroupTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
                selectAllLabel.Triggers.Add(notGroupTrigger);

                DataTrigger notSelectableTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("IsSelectable"),
                    Value = "False"
                };
                notSelectableTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
                selectAllLabel.Triggers.Add(notSelectableTrigger);

                // These two opposing IsSelected triggers supply the label's text, which is never
                // set elsewhere: "deselect all" when the row is selected, "select all" when it is
                // not.
                DataTrigger selectedTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("IsSelected"),
                    Value = "True"
                };
                selectedTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = "deselect all" });
                selectAllLabel.Triggers.Add(selectedTrigger);

                DataTrigger notSelectedTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("IsSelected"),
                    Value = "False"
                };
                notSelectedTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = "select all" });
                selectAllLabel.Triggers.Add(notSelectedTrigger);

                grid.Children.Add(selectAllLabel);

                CheckBoxView checkBox = new CheckBoxView
                {
                    HorizontalOptions = LayoutOptions.End
                };
                Grid.SetColumn(checkBox, 1);
                // The check box is shown only for selectable rows, and its checked state is bound
                // to IsSelected, the same value that drives the label's text.
                checkBox.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSelectable"));
                checkBox.SetBinding(CheckBoxView.IsCheckedProperty, new Binding("IsSelected"));
                grid.Children.Add(checkBox);

                return grid;
            });
        }
    }
}
