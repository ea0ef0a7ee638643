/*
 * Runs the historical-feed toolbar. It reacts to RecordFeedViewModel property changes by opening
 * or resetting the calendar. It also reveals a hidden calendar button on a Z key press or on rapid
 * header taps. Creating the calendar is left to the CreateCalendar handler, which must assign
 * Calendar.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for HistoricalFeedToolbar.xaml
/// </summary>
public partial class HistoricalFeedToolbar : UserControl
{
	public static readonly DependencyProperty ToolbarBackgroundProperty = DependencyProperty.Register(
		"ToolbarBackground", typeof(Brush), typeof(HistoricalFeedToolbar), new PropertyMetadata(default(Brush)));

	/// <summary>
	/// Static, so once the tap gesture unlocks the button, every toolbar built later shows it from
	/// its constructor. The Z key unlocks only this instance.
	/// </summary>
	private static bool _showCalendar;
	private readonly Stopwatch _timer = new();
	private int _tapCount;
	private ViewModelBase _viewModel;

	public HistoricalFeedToolbar()
	{
		DataContextChanged += OnDataContextChanged;
		InitializeComponent();
		if (_showCalendar) CalendarButton.Visibility = Visibility.Visible;
	}

	public ViewModelBase ViewModel
	{
		get => _viewModel;
		set
		{
			if (_viewModel != null) _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
			_viewModel = value;
			if (_viewModel != null) _viewModel.PropertyChanged += OnViewModelPropertyChanged;
		}
	}

	public RecordFeedCalendarView Calendar { get; set; }

	public Brush ToolbarBackground
	{
		get => (Brush)GetValue(ToolbarBackgroundProperty);
		set => SetValue(ToolbarBackgroundProperty, value);
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		base.OnPreviewKeyDown(e);
		if (e.Key == Key.Z)
			// unlock debugging feature
			CalendarButton.Visibility = Visibility.Visible;
	}

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// A null context just unhooks the old view model. Any other value that is not a
		// ViewModelBase throws InvalidCastException.
		ViewModel = (ViewModelBase)DataContext;
	}

	private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == null) return;
		if (e.PropertyName.Equals(nameof(RecordFeedViewModel.FeedData)))
		{
			System.Mvvm.Current.BeginInvokeOnUI(() => { });
		}
		else if (e.PropertyName.Equals(nameof(RecordFeedViewModel.ShowCalendar)))
		{
			// Opens the calendar only when it does not exist yet and the view model now asks for
			// it. The call is posted through BeginInvokeOnUI, so it runs after this notification
			// returns.
			if (ViewModel is RecordFeedViewModel viewModel && Calendar == null && viewModel.ShowCalendar)
				System.Mvvm.Current.BeginInvokeOnUI(() => { OnCalendarClick(this, null); });
		}
		else if (e.PropertyName.Equals(nameof(RecordFeedViewModel.IsDayVisible)))
		{
			if (_viewModel is RecordFeedViewModel viewModel && !viewModel.IsDayVisible)
				System.Mvvm.Current.BeginInvokeOnUI(() => { OnCalendarClick(this, null); });
		}
	}

	public event EventHandler CreateCalendar;

	private void OnCalendarClick(object sender, RoutedEventArgs e)
	{
		if (Calendar == null)
			CreateCalendar?.Invoke(this, EventArgs.Empty);
		else
			Calendar.Scheduler.ActiveViewIndex = 0;
	}

	private void OnHeaderMouseUp(object sender, MouseButtonEventArgs e)
	{
		// 7 taps in 300ms between each
		if (!_timer.IsRunning)
		{
			// first one, now check
			_timer.Restart();
			_tapCount = 0;
		}
		else
		{
			// Each Restart measures the gap since the previous tap. For taps at 0, 200 and 450 ms,
			// the gaps are 200 and 250 ms and the count reaches 3. A gap over 300 ms resets and
			// stops the timer without counting that tap.
			if (_timer.ElapsedMilliseconds > 300)
			{
				// too slow
				_tapCount = 0;
				_timer.Stop();
				return;
			}

			_timer.Restart();
		}

		_tapCount++; // we just counted our tap

		// The seventh qualifying tap makes the count 7 and unlocks the button.
		if (_tapCount > 6)
		{
			CalendarButton.Visibility = Visibility.Visible;
			_showCalendar = true;
		}
	}
}
