using Galsanex.Model;
using Galsanex.Views.Controls;
using Galsanex.Views.Converters;
using Xamarin.Forms;

namespace Galsanex.Views
{
    /// <summary>
    /// What the code-built layout (.InitializeComponent) reads that its pieces do not declare: the lookup chain each
    /// template loader is handed (parentValues, nearest element first, and the view as root), the
    /// two named elements, and the template of fields that have no editor template of their own.
    /// </summary>
    public partial class EditRecordFieldsView
    {
        private ScrollView MainScroll;
        private StackLayout FieldsLayout;

        private sealed partial class TopButtonsTemplate
        {
            internal object[] parentValues;
            internal object root;
        }

        private sealed partial class BoolEditorTemplate
        {
            internal object[] parentValues;
            internal object root;
        }

        private sealed partial class StringEditorTemplate
        {
            internal object[] parentValues;
            internal object root;
        }

        private sealed partial class DateTimeEditorTemplate
        {
            internal object[] parentValues;
            internal object root;
        }

        private sealed partial class TabHeaderTemplate
        {
            internal object[] parentValues;
            internal object root;
        }

        /// <summary>
        /// A field shown by name with its current value, read-only.
        /// </summary>
        private static DataTemplate CreateDefaultFieldTemplate()
        {
            return new DataTemplate(() =>
            {
                var layout = new StackLayout { Margin = new Thickness(6, 4), Spacing = 2 };
                var name = new Label { FontAttributes = FontAttributes.Bold };
                name.SetBinding(Label.TextProperty, "Text");
                var value = new Label();
                value.SetBinding(Label.TextProperty, "TraitData.DisplayValue");
                layout.Children.Add(name);
                layout.Children.Add(value);
                return layout;
            });
        }

        /// <summary>
        /// A decimal field: its value typed in an entry.
        /// </summary>
        private static DataTemplate CreateDecimalFieldTemplate()
        {
            return new DataTemplate(() =>
            {
                var entry = new Entry { Keyboard = Keyboard.Numeric };
                entry.SetBinding(Entry.TextProperty, "DisplayValue");
                var inputControl = new TraitDataInputContentControl();
                inputControl.SetValue(TraitDataInputContentControl.InputControlProperty, entry);
                return inputControl;
            });
        }

        /// <summary>
        /// A point field, as the first commit's Location template (LoadDataTemplate in
        /// EditRecordFieldsView.xaml) shows it: the position ("no data" without one) over its
        /// elevation, and Move, which moves it on the map. The editor has no command for that
        /// template's coordinate, Update and Average buttons.
        /// </summary>
        private static DataTemplate CreateGeoPointFieldTemplate()
        {
            return new DataTemplate(() =>
            {
                var position = new Label();
                position.SetBinding(Label.TextProperty, new Binding("Position", stringFormat: "{0}") { TargetNullValue = "no data" });
                var elevation = new Label { FontSize = 11 };
                elevation.SetBinding(Label.TextProperty, "Altitude");
                elevation.SetBinding(VisualElement.IsVisibleProperty, new Binding("Position", converter: new NullToFalseConverter()));
                var value = new StackLayout { VerticalOptions = LayoutOptions.Center, Spacing = 0, Margin = new Thickness(0, 6, 6, 6) };
                value.Children.Add(position);
                value.Children.Add(elevation);

                var move = new IconButton { VerticalOptions = LayoutOptions.End };
                move.SetBinding(TouchButton.CommandProperty, "MoveGeometryCommand");
                move.SetValue(IconButton.IconProperty, AppIcon.LocationMove);
                move.SetValue(LabelButton.LabelTextProperty, "Move");

                var layout = new FlexLayout { JustifyContent = FlexJustify.Start, Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center, Direction = FlexDirection.Row };
                layout.Children.Add(value);
                layout.Children.Add(move);
                var inputControl = new TraitDataInputContentControl();
                inputControl.SetValue(TraitDataInputContentControl.InputControlProperty, layout);
                return inputControl;
            });
        }

        /// <summary>
        /// A select-list field: a button per choice, a tap checks or unchecks it.
        /// </summary>
        private static DataTemplate CreateSelectListFieldTemplate()
        {
            return new DataTemplate(() =>
            {
                var choices = new StackLayout();
                choices.SetBinding(BindableLayout.ItemsSourceProperty, "SelectableItems");
                BindableLayout.SetItemTemplate(choices, new DataTemplate(() =>
                {
                    var choice = new IconButton();
                    choice.SetBinding(TouchButton.CommandProperty, "CheckCommand");
                    choice.SetBinding(TouchButton.IsSelectedProperty, "IsChecked");
                    choice.SetBinding(LabelButton.LabelTextProperty, "DisplayText");
                    return choice;
                }));
                var inputControl = new TraitDataInputContentControl();
                inputControl.SetValue(TraitDataInputContentControl.InputControlProperty, choices);
                return inputControl;
            });
        }
    }
}
