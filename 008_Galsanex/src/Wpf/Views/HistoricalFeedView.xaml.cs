/*
 * Hosts the historical-feed toolbar and forwards two dependency properties to it, pushing
 * ToolbarBackground and ToolbarVisibility onto the inner toolbar when they change. When the
 * toolbar raises CreateCalendar, a new RecordFeedCalendarView is created, given to the toolbar as
 * its Calendar and added to CalendarPanel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galsanex.Wpf.Controls;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Interaction logic for HistoricalFeedView.xaml
/// </summary>
public partial class HistoricalFeedView : UserControl
{
	public static readonly DependencyProperty ToolbarBackgroundProperty = DependencyProperty.Register(
		"ToolbarBackground", typeof(Brush), typeof(HistoricalFeedView),
		new PropertyMetadata(default(Brush), OnDependencyPropertyChanged));

	/// <summary>
	/// The callback fires only on a change. Until the property is set to something other than
	/// Visible, the toolbar keeps the visibility it got from XAML.
	/// </summary>
	public static readonly DependencyProperty ToolbarVisibilityProperty =
		DependencyProperty.Register("ToolbarVisibility", typeof(Visibility), typeof(HistoricalFeedView),
			new PropertyMetadata(Visibility.Visible, OnDependencyPropertyChanged));

	public HistoricalFeedView()
	{
		InitializeComponent();
		Toolbar.CreateCalendar += OnCreateCalendarRequested;
	}

	public Brush ToolbarBackground
	{
		get => (Brush)GetValue(ToolbarBackgroundProperty);
		set => SetValue(ToolbarBackgroundProperty, value);
	}

	public Visibility ToolbarVisibility
	{
		get => (Visibility)GetValue(ToolbarVisibilityProperty);
		set => SetValue(ToolbarVisibilityProperty, value);
	}

	private void OnCreateCalendarRequested(object sender, EventArgs e)
	{
		// Assigning Calendar first means later calendar requests from the toolbar reset this view
		// instead of creating another one.
		Toolbar.Calendar = new RecordFeedCalendarView();
		CalendarPanel.Children.Add(Toolbar.Calendar);
	}

	private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (e.Property.Equals(ToolbarBackgroundProperty))
			((HistoricalFeedView)d).OnToolbarBackgroundChanged(e);
		else if (e.Property.Equals(ToolbarVisibilityProperty)) ((HistoricalFeedView)d).OnToolbarVisibilityChanged(e);
	}

	private void OnToolbarVisibilityChanged(DependencyPropertyChangedEventArgs e)
	{
		Toolbar.Visibility = (Visibility)e.NewValue;
	}

	private void OnToolbarBackgroundChanged(DependencyPropertyChangedEventArgs e)
	{
		Toolbar.ToolbarBackground = e.NewValue as Brush;
	}
}
