/*
 * Drives a date editor view: it picks the calendar's first display date or mode from the bound
 * DateTimeTraitDataEditor and keeps the repeat and time panels as tall as the calendar. It also
 * slides the interval and until sub-panels in and out over the main repeat controls. AnimateIn
 * shows a sub-panel and, in most cases, closes it again with AnimateOut once the recurrence
 * interval or end date changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Ical.Net;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for DateTraitDataView.xaml
	/// </summary>
	public partial class DateTraitDataView : UserControl
	{
		public DateTraitDataView()
		{
			// Hooked before InitializeComponent, so a DataContext assigned while the XAML loads is
			// still handled.
			this.DataContextChanged += this.OnDataContextChanged;
			InitializeComponent();
			SizeChanged += OnCalendarControlsSizeChanged;
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.DataContext is DateTimeTraitDataEditor vm)
			{
				if (vm.Value is not null)
				{
					// With a value present, the calendar opens on that date, converted to local
					// time.
					this.DateCalendar.DisplayDate = vm.Value!.Value.LocalDateTime;
				}
				else
				{
					// With no value, choosing a mode waits for Loaded, and the handler removes
					// itself so it runs once.
					void OnLoaded(object o, RoutedEventArgs args)
					{
						this.Loaded -= OnLoaded;
						if (vm.Meta != null && vm.Meta?.AllowFutureDate == false)
						{
							// Only when future dates are barred: a MinDate more than 3650 days
							// back starts in Decade view, and one more than 365 days back starts
							// in Month view. For example, 20 years back gives Decade, 2 years
							// gives Month, and 6 months leaves the default.
							if (vm.Value is null && (vm.Meta.MinDate < DateTime.Now.Subtract(TimeSpan.FromDays(3650))))
							{
								// Start with the Decade view for scanning
								this.DateCalendar.DisplayMode = CalendarMode.Decade;
							}
							else if (vm.Value is null && (vm.Meta.MinDate < DateTime.Now.Subtract(TimeSpan.FromDays(365))))
							{
								// Start with the Month view
								this.DateCalendar.DisplayMode = CalendarMode.Month;
							}
						}
					}

					this.Loaded += OnLoaded;
				}
			}
		}

		private void OnCalendarControlsSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Example: a control height of 500 and a border height of 60 give 440, but once the
			// calendar block measures, say, 380, that value is used instead.
			double height = this.ActualHeight - this.RadioButtonsBorder.ActualHeight;

			if (this.CalendarControls.ActualHeight > 1)
			{
				height = this.CalendarControls.ActualHeight;
			}

			this.RepeatControls.MinHeight = this.TimeControls.MinHeight = height;
		}

		private void OnIntervalClick(object sender, RoutedEventArgs e)
		{
			AnimateIn(this.IntervalOptions);
		}

		private void OnEndDateClick(object sender, RoutedEventArgs e)
		{
			AnimateIn(this.UntilOptions);
		}

		private void AnimateIn(UIElement subOptionView)
		{
			this.MainRepeatControls.BeginAnimation(OpacityProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(250))));
            subOptionView.Visibility = Visibility.Visible;

            // Reuses an existing TranslateTransform or installs a new one, so the slide has a
            // transform to animate.
            TranslateTransform transform = subOptionView.RenderTransform as TranslateTransform ?? (TranslateTransform) (subOptionView.RenderTransform = new TranslateTransform());
            // The sub-panel starts one full width to the right and slides to 0 over 300 ms while
            // the main controls fade out.
            transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(this.ActualWidth, 0, new Duration(TimeSpan.FromMilliseconds(300))));

            var handled = false;
            var vm = (DateTimeTraitDataEditor) this.DataContext;
            // Auto-close is not set up for Hourly frequency, unless the panel being opened is the
            // interval panel.
            if (vm.RecurranceViewModel.SelectedFrequency.FrequencyOption != FrequencyType.Hourly || subOptionView.Equals(this.IntervalOptions))
            {
	            vm.RecurranceViewModel.PropertyChanged += (sender, args) =>
	            {
		            if (!args.PropertyName.Equals(nameof(vm.RecurranceViewModel.SelectedInterval)) &&
		                !args.PropertyName.Equals(nameof(vm.RecurranceViewModel.EndDate)))
		            {
			            return;
		            }

		            // The flag makes the closing animation run at most once for this subscription.
		            if (handled)
		            {
			            return;
		            }

		            handled = true;

		            ((RecurranceRulesViewModel) sender).PropertyChanged -= OnRecurrancePropertyChanged;

		            AnimateOut(subOptionView);
	            };
            }
        }

        private void OnRecurrancePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
	        var subOptionView = this.IntervalOptions;
	        AnimateOut(subOptionView);
        }

        private void AnimateOut(UIElement subOptionView)
		{
			var topTransform = this.MainRepeatControls.RenderTransform as TranslateTransform ?? (TranslateTransform) (this.MainRepeatControls.RenderTransform = new TranslateTransform());
			topTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-this.ActualWidth, 0, new Duration(TimeSpan.FromMilliseconds(300))));

			// The cast relies on the sub-panel already holding a TranslateTransform, as AnimateIn
			// sets it.
			var subTransform = (TranslateTransform) subOptionView.RenderTransform;
			this.MainRepeatControls.BeginAnimation(OpacityProperty, new DoubleAnimation(1, new Duration(TimeSpan.FromMilliseconds(100))));

			var animation = new DoubleAnimation(this.ActualWidth, new Duration(TimeSpan.FromMilliseconds(300)));
			// Collapsing only after the slide ends keeps the panel visible while it moves off to
			// the right.
			animation.Completed += (o, args) =>
			{
				subOptionView.Visibility = Visibility.Collapsed;
			};

			subTransform.BeginAnimation(TranslateTransform.XProperty, animation);
		}

		private void OnUntilNavigateBack(object sender, RoutedEventArgs e)
		{
			AnimateOut(this.UntilOptions);
		}
	}
}
