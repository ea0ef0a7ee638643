/*
 * Receives the date chosen in an Android date dialog and stores it on the nullable picker. It then
 * clears the picker's focus flag and takes focus away from the text field.
 */
using System;
using Android.App;
using Android.Widget;
using Xamarin.Forms;

namespace Galsanex.Droid.Renderers
{
    sealed class DateListener : Java.Lang.Object, DatePickerDialog.IOnDateSetListener
    {
        readonly Galsanex.Views.Controls.NullableDatePicker _nullableDatePicker;
        readonly EditText _editText;

        public DateListener(Galsanex.Views.Controls.NullableDatePicker nullableDatePicker, EditText editText)
        {
            _nullableDatePicker = nullableDatePicker ?? throw new ArgumentNullException(nameof(nullableDatePicker));
            _editText = editText;
        }

        public void OnDateSet(Android.Widget.DatePicker view, int year, int month, int dayOfMonth)
        {
            // Android months run 0 to 11, so picking March (month 2) becomes DateTime month 3.
            _nullableDatePicker.Date = new DateTime(year, month + 1, dayOfMonth);
            _nullableDatePicker.SetValueFromRenderer(VisualElement.IsFocusedProperty, false);
            _editText.ClearFocus();
        }
    }
}
