/*
 * Builds a date range input for the record fields editor: two material-styled nullable date
 * pickers side by side in a horizontal stack, wrapped in a TraitDataInputContentControl.
 */
namespace Galsanex.Views
{
    using Galsanex.Views.Controls;
    using Galsanex.Views.Effects;

    using Xamarin.Forms;

    public partial class EditRecordFieldsView : ContentView
    {
        internal static object CreateDateRangeInputControl()
        {
            var startDatePicker = new NullableDatePicker();
            startDatePicker.SetValue(MaterialEntryEffect.IsEnabledProperty, true);
            // The path is relative to the binding context the control inherits, so that context
            // must expose StartDate with a DateValue member.
            startDatePicker.SetBinding(NullableDatePicker.NullableDateProperty, "StartDate.DateValue");
            startDatePicker.HorizontalOptions = LayoutOptions.Start;
            startDatePicker.WidthRequest = 150d;

            var endDatePicker = new NullableDatePicker();
            endDatePicker.SetValue(MaterialEntryEffect.IsEnabledProperty, true);
            endDatePicker.SetBinding(NullableDatePicker.NullableDateProperty, "EndDate.DateValue");
            // EndAndExpand lets the end picker take the row's spare width and sit at its far end,
            // away from the start picker.
            endDatePicker.HorizontalOptions = LayoutOptions.EndAndExpand;
            endDatePicker.WidthRequest = 150d;

            var dateRangeLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
            };
            dateRangeLayout.Children.Add(startDatePicker);
            dateRangeLayout.Children.Add(endDatePicker);

            var inputControl = new TraitDataInputContentControl();
            inputControl.SetValue(TraitDataInputContentControl.InputControlProperty, dateRangeLayout);
            return inputControl;
        }
    }
}
