/*
 * Builds the editor for a date-time field and returns it as the InputControl of a
 * TraitDataInputContentControl. It holds a help label, a row with a nullable date picker and a
 * time picker, then the recurrence controls: a frequency picker, interval buttons, an occurrence
 * counter and a summary label. All bindings are path strings, resolved against the binding context
 * the built control later receives: DateValue, Time and RecurranceViewModel on that context, and
 * the help text through its Parent. Theme colours are fetched through FindResource while the tree
 * is built, so their keys must already be reachable at that point.
 */
using System.Collections.Generic;
using Galsanex.Model;
using Galsanex.Views.Controls;
using Galsanex.Views.Effects;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private sealed partial class DateTimeEditorTemplate
        {
            /// <summary>
            /// Runs each time the template creates content, so every field gets its own independent
            /// tree of controls.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var inputControl = new TraitDataInputContentControl();
                var container = new StackLayout();

                var helpTextLabel = new Label();
                // The help label binds through the context's Parent, while the pickers below bind
                // to the context itself.
                helpTextLabel.SetBinding(VisualElement.IsVisibleProperty, "Parent.ShowDescription");
                helpTextLabel.SetBinding(Label.TextProperty, "Parent.Description");
                helpTextLabel.StyleClass = new List<string> { "HelpTextLabel" };
                container.Children.Add(helpTextLabel);

                var pickerRow = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Horizontal
                };

                var datePicker = new NullableDatePicker();
                datePicker.SetValue(MaterialEntryEffect.IsEnabledProperty, true);
                // Both colours are looked up now, once per built editor, and the picker switches
                // between them with the app theme.
                datePicker.SetOnAppTheme(
                    VisualElement.BackgroundColorProperty,
                    FindResource("LightEntryBackgroundColor"),
                    FindResource("DarkEntryBackgroundColor"));
                datePicker.HorizontalOptions = LayoutOptions.Start;
                // The limits come from the field's MaxDate and MinDate, so the picker's allowed
                // range follows the field rather than fixed values.
                datePicker.SetBinding(DatePicker.MaximumDateProperty, "MaxDate");
                datePicker.SetBinding(DatePicker.MinimumDateProperty, "MinDate");
                // Bound after both limits, so the date value arrives once the minimum and maximum
                // are already in place.
                datePicker.SetBinding(NullableDatePicker.NullableDateProperty, "DateValue");
                // The date picker keeps a fixed 150 width at the start; the time picker fills the
                // rest of the row.
                datePicker.WidthRequest = 150.0;
                pickerRow.Children.Add(datePicker);

                var timePicker = new TimePicker();
                timePicker.SetValue(MaterialEntryEffect.IsEnabledProperty, true);
                timePicker.HorizontalOptions = LayoutOptions.Fill;
                timePicker.SetBinding(TimePicker.TimeProperty, "Time");
                timePicker.SetOnAppTheme(
                    VisualElement.BackgroundColorProperty,
                    FindResource("LightEntryBackgroundColor"),
                    FindResource("DarkEntryBackgroundColor"));
                pickerRow.Children.Add(timePicker);

                container.Children.Add(pickerRow);

                // The repeat (the desktop's repeat controls): a frequency, its interval, how many
                // times, and the summary the rules give.
                var frequencyPicker = new Picker { Title = "Repeat", ItemDisplayBinding = new Binding("DisplayText") };
                frequencyPicker.SetBinding(Picker.ItemsSourceProperty, "RecurranceViewModel.FrequencyOptions");
                // Picker.SelectedItem binds two-way by default, so choosing a frequency here
                // writes it back to SelectedFrequency.
                frequencyPicker.SetBinding(Picker.SelectedItemProperty, "RecurranceViewModel.SelectedFrequency");
                container.Children.Add(frequencyPicker);

                var intervals = new StackLayout { Orientation = StackOrientation.Horizontal };
                intervals.SetBinding(BindableLayout.ItemsSourceProperty, "RecurranceViewModel.IntervalOptions");
                // Each interval option becomes its own button whose context is the option item,
                // not the field. That is why SelectCommand, IsSelected and DisplayText are read
                // from the option.
                BindableLayout.SetItemTemplate(intervals, new DataTemplate(() =>
                {
                    var interval = new IconButton();
                    interval.SetBinding(TouchButton.CommandProperty, "SelectCommand");
                    interval.SetBinding(TouchButton.IsSelectedProperty, "IsSelected");
                    interval.SetBinding(LabelButton.LabelTextProperty, "DisplayText");
                    return interval;
                }));
                container.Children.Add(intervals);

                var countRow = new StackLayout { Orientation = StackOrientation.Horizontal };
                // The counter row is shown only while HasIntervalOptions is true.
                countRow.SetBinding(VisualElement.IsVisibleProperty, "RecurranceViewModel.HasIntervalOptions");
                var fewer = new IconButton();
                fewer.SetValue(IconButton.IconProperty, AppIcon.Minus);
                // The count label is display only. The count changes only through these decrement
                // and increment commands on the recurrence view model.
                fewer.SetBinding(TouchButton.CommandProperty, "RecurranceViewModel.DecrementOccurranceCommand");
                var count = new Label { VerticalOptions = LayoutOptions.Center };
                // The "{0}" format turns the count into text for Label.Text. For example, an
                // OccurrenceCount of 3 shows as "3".
                count.SetBinding(Label.TextProperty, new Binding("RecurranceViewModel.OccurrenceCount", stringFormat: "{0}"));
                var more = new IconButton();
                more.SetValue(IconButton.IconProperty, AppIcon.Plus);
                more.SetBinding(TouchButton.CommandProperty, "RecurranceViewModel.IncrementOccurranceCommand");
                countRow.Children.Add(fewer);
                countRow.Children.Add(count);
                countRow.Children.Add(more);
                container.Children.Add(countRow);

                var summary = new Label { StyleClass = new List<string> { "HelpTextLabel" } };
                summary.SetBinding(Label.TextProperty, "RecurrenceText");
                container.Children.Add(summary);

                // The whole stack becomes the input area, and the wrapping control itself is what
                // the template returns.
                inputControl.SetValue(TraitDataInputContentControl.InputControlProperty, container);
                return inputControl;
            }

            /// <summary>
            /// The first VisualElement in parentValues whose own Resources hold the key wins. The
            /// application resources are the fallback, and the only source when parentValues is
            /// null.
            /// </summary>
            private object FindResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        // InitializeComponent passes the template, the field selector and the
                        // view. The DataTemplate is never a VisualElement, so it is always
                        // skipped. ResourceDictionary entries in the chain are not searched here,
                        // unlike in TopButtonsTemplate.
                        if (parent is VisualElement element
                            && element.Resources != null
                            && element.Resources.TryGetValue(key, out var value))
                        {
                            return value;
                        }
                    }
                }

                // A key missing here too makes the indexer throw.
                return Application.Current.Resources[key];
            }
        }
    }
}
