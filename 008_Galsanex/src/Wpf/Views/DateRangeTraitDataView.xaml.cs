/*
 * Lets each of two buttons open the drop-down calendar of its date picker, start or end, by
 * setting IsDropDownOpen.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for DateRangeTraitDataView.xaml
	/// </summary>
	public partial class DateRangeTraitDataView : UserControl
    {
        public DateRangeTraitDataView()
        {
            InitializeComponent();

            // The lambdas capture this view, so the buttons stay wired for the control's lifetime
            // with no unsubscribe step.
            this.EndDatePickerBtn.Click += (sender, args) =>
            {
                ShowEndDatePickerCalendar();
            };

            this.StartDatePickerBtn.Click += (sender, args) =>
            {
                ShowStartDatePickerCalendar();
            };
        }

        private void ShowEndDatePickerCalendar()
        {
            this.EndDatePicker.IsDropDownOpen = true;
        }

        private void ShowStartDatePickerCalendar()
        {
            this.StartDatePicker.IsDropDownOpen = true;
        }
	}
}
