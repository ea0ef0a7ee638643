/*
 * Renders a nullable date picker on Android as a text field that opens a date dialog instead of a
 * keyboard. Tapping or focusing the field builds a fresh dialog through CreateDatePickerDialog,
 * seeded from the element's Date. The dialog's OK button writes the chosen date back through
 * SetDate and the element's AssignValue, and its Clear button empties the date and shows the
 * placeholder. Later changes to Date or PlaceHolder on the element are copied into the text field.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using System;
using System.ComponentModel;
using Galsanex.Properties;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Material.Android;
using Xamarin.Forms.Platform.Android;
using XamarinDatePicker = Xamarin.Forms.DatePicker;

namespace Galsanex.Droid.Renderers
{
    public class MaterialNullableDatePickerRenderer : MaterialDatePickerRenderer
	{
		DatePickerDialog _dialog;

		public MaterialNullableDatePickerRenderer(Context context) : base(context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<XamarinDatePicker> e)
		{
			base.OnElementChanged(e);

			var nullableDatePicker = (NullableDatePicker)Element;
			Control.Click += OnPickerClick;
			// When NullableDate is null the text is null, so the hint shows instead.
			Control.EditText.Text = nullableDatePicker.NullableDate?.ToString(Element.Format);
			Control.FocusChange += OnPickerFocusChange;
			Control.Enabled = Element.IsEnabled;
			Control.EditText.Hint = nullableDatePicker.PlaceHolder;
			Control.EditText.InputType = Android.Text.InputTypes.Null; //Remove keyboard
			Control.EditText.KeyListener = null; //Remove keyboard
		}

		void OnPickerFocusChange(object sender, FocusChangeEventArgs e)
		{
			if (e.HasFocus)
			{
				Element.SetValueFromRenderer(XamarinDatePicker.IsFocusedPropertyKey, true);
				ShowDatePicker();
			}
			else
			{
				// The element's focus flag is cleared only after a dialog has been created and
				// once the native control itself has lost focus.
				if (Element.IsFocused && !Control.IsFocused && _dialog != null)
				{
					Element.SetValueFromRenderer(XamarinDatePicker.IsFocusedPropertyKey, false);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (Control != null)
			{
				Control.Click -= OnPickerClick;
				Control.FocusChange -= OnPickerFocusChange;

				if (_dialog != null)
				{
					_dialog.Hide();
					_dialog.Dispose();
					_dialog = null;
				}
			}

			base.Dispose(disposing);
		}

		void OnPickerClick(object sender, EventArgs e)
		{
			ShowDatePicker();
		}

		void SetDate(DateTime date)
		{
			Element.Date = date;
			// The text is updated only if the element still holds the assigned value; if it ends
			// up with a different value, the old text stays.
			if (Element.Date == date)
			{
				Control.EditText.Text = date.ToString(Element.Format);
			}
		}

		void ShowDatePicker()
		{
			if (Context != null)
			{
				InputMethodManager inputMethodManager = InputMethodManager.FromContext(Context);
				inputMethodManager?.HideSoftInputFromWindow(Control.WindowToken, HideSoftInputFlags.None);
			}

			// Each show disposes the previous dialog, so at most one is held at a time.
			_dialog?.Dispose();
			// Element.Date.Month runs 1 to 12 while the dialog expects 0 to 11, hence the minus
			// one.
			_dialog = CreateDatePickerDialog(Element.Date.Year, Element.Date.Month - 1, Element.Date.Day);
			_dialog.Show();
		}

		protected override DatePickerDialog CreateDatePickerDialog(int year, int month, int day)
		{
			var view = (NullableDatePicker)Element;
			
			DateListener listener = new DateListener(view, Control.EditText);

			DatePickerDialog dialog = new DatePickerDialog(Context, listener, year, month, day);

			DateTime minDatePickerVal = new DateTime(1970, 1, 1);
			if (Element.MaximumDate != minDatePickerVal)
			{
				// Bounds are milliseconds since the Unix epoch, moved to the last millisecond of
				// that day; a bound equal to the epoch itself is treated as no limit.
				dialog.DatePicker.MaxDate = Convert.ToInt64((Element.MaximumDate - minDatePickerVal).TotalMilliseconds + TimeSpan.FromDays(1).TotalMilliseconds - 1);
			}

			if (Element.MinimumDate != minDatePickerVal)
			{
				dialog.DatePicker.MinDate = Convert.ToInt64((Element.MinimumDate - minDatePickerVal).TotalMilliseconds + TimeSpan.FromDays(1).TotalMilliseconds - 1);
			}

			dialog.SetButton(StringResources.OK, (_, __) =>
			{
				SetDate(dialog.DatePicker.DateTime);
				view.AssignValue();
			});
			dialog.SetButton2(StringResources.Cancel, (_, __) => { });
			dialog.SetButton3(StringResources.Clear, (_, __) =>
			{
				view.CleanDate();
				EditText.Text = view.PlaceHolder;
			});

			return dialog;
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			if (e.PropertyName == XamarinDatePicker.DateProperty.PropertyName)
			{
				SetDate(Element.Date);
			}
			else if (e.PropertyName == nameof(NullableDatePicker.PlaceHolder))
			{
				Control.EditText.Hint = ((NullableDatePicker)Element).PlaceHolder;
			}
		}
	}
}
