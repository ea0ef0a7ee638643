/*
 * Code-behind for a date-range filter view. Clicking the minimum or maximum value opens the
 * matching date picker's drop-down. When a picker's calendar opens, the handler may switch it to a
 * coarser display mode so that distant dates are quicker to reach.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Galsanex.ViewModel.Filtering;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Wpf.Views.Filtering
{
    /// <summary>
    /// Interaction logic for DateTraitFilterView.xaml
    /// </summary>
    public partial class DateTraitFilterView : UserControl
    {
        /// <summary>
        /// Light Constructor
        /// </summary>
        public DateTraitFilterView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles the click on the minimum value by opening the minimum date picker.
        /// </summary>
        private void OnMinValueClick(object sender, RoutedEventArgs e)
        {
            MinDatePicker.IsDropDownOpen = true;
        }

        /// <summary>
        /// Handles the click on the maximum value in the same way, for the maximum date picker.
        /// </summary>
        private void OnMaxValueClick(object sender, RoutedEventArgs e)
        {
            MaxDatePicker.IsDropDownOpen = true;
        }

        private void OnDatePickerCalendarOpened(object sender, RoutedEventArgs e)
        {
            if (sender is DatePicker picker)
            {
                // The calendar is only widened when future dates are disallowed and the allowed
                // maximum is already in the past. A missing DataContext or a null Meta makes both
                // comparisons false, so the calendar keeps its default month view.
                if (DataContext is DateTraitFilterControl control &&
                    control.Meta?.AllowFutureDate == false &&
                    control.Meta?.MaxDate < DateTimeOffset.Now)
                {
                    // lets really open up our navigation options
                    var popup = (Popup) picker.Template.FindName("PART_Popup", picker); 
                    var calendar = (Calendar) popup.Child;
                    // The first threshold is 3650 days and the second is 365 days. A minimum more
                    // than 3650 days back opens in Decade mode. A minimum between 365 and 3650
                    // days back opens in Year mode. Anything more recent leaves the calendar
                    // unchanged.
                    if (control.Meta?.MinDate < DateTime.Now.Subtract(TimeSpan.FromDays(3650)))
                    {
                        calendar.DisplayMode = CalendarMode.Decade;
                    } 
                    else if (control.Meta?.MinDate < DateTime.Now.Subtract(TimeSpan.FromDays(365)))
                    {
                        calendar.DisplayMode = CalendarMode.Year;
                    }
                }
            }
        }
    }
}
