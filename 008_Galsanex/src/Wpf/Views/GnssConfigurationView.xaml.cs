/*
 * Presents a UserControl as the view for GnssConfigurationViewModel through the IView and IWinView
 * interfaces. ViewModel prefers the field-held view model and otherwise reads DataContext, moving
 * to the UI thread when needed. The non-generic BindViewModel casts and passes on to the typed
 * overload. The IWinView region maps each interface member onto the matching inherited WPF member,
 * so callers that only know IWinView can size, align, show and listen to the control.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using IView = Mvvm.Core.IView;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(GnssConfigurationViewModel))]
public partial class GnssConfigurationView : UserControl, IView<GnssConfigurationViewModel>,
	IWinView<GnssConfigurationViewModel>, IWinView
{
	private GnssConfigurationViewModel _boundViewModel;

	public GnssConfigurationView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Yields null when nothing is bound and DataContext holds another type, because the cast uses
	/// as.
	/// </summary>
	public GnssConfigurationViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

	IViewModel IView.ViewModel => ViewModel;

	private GnssConfigurationViewModel SafeCastDataContext()
	{
		// DataContext is a dependency property that may only be read on the dispatcher thread. Off
		// that thread, Invoke blocks until the UI thread returns the value.
		if (Dispatcher.CheckAccess())
			return DataContext as GnssConfigurationViewModel;
		return Dispatcher.Invoke(() => DataContext as GnssConfigurationViewModel);
	}

	void IView.BindViewModel(IViewModel viewModel)
	{
		// A view model of any other type throws InvalidCastException here rather than binding.
		BindViewModel((GnssConfigurationViewModel)viewModel);
	}

	private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (sender is not GnssConfigurationViewModel inner) return;
	}

	#region IWinView

	/// <summary>
	/// The explicit implementations keep these members off the control's public surface. Setters
	/// write straight through, and the events below add and remove handlers on the control's own
	/// events, so IWinView callers affect the real element.
	/// </summary>
	double IWinView.ActualHeight => ActualHeight;

	double IWinView.ActualWidth => ActualWidth;

	double IWinView.Height
	{
		get => Height;
		set => Height = value;
	}

	HorizontalAlignment IWinView.HorizontalAlignment
	{
		get => HorizontalAlignment;
		set => HorizontalAlignment = value;
	}

	bool IWinView.IsFocused => IsFocused;

	bool IWinView.IsVisible => IsVisible;

	Thickness IWinView.Margin
	{
		get => Margin;
		set => Margin = value;
	}

	double IWinView.MaxHeight
	{
		get => MaxHeight;
		set => MaxHeight = value;
	}

	double IWinView.MaxWidth
	{
		get => MaxWidth;
		set => MaxWidth = value;
	}

	double IWinView.MinHeight
	{
		get => MinHeight;
		set => MinHeight = value;
	}

	double IWinView.MinWidth
	{
		get => MinWidth;
		set => MinWidth = value;
	}

	object IWinView.Tag
	{
		get => Tag;
		set => Tag = value;
	}

	VerticalAlignment IWinView.VerticalAlignment
	{
		get => VerticalAlignment;
		set => VerticalAlignment = value;
	}

	Visibility IWinView.Visibility
	{
		get => Visibility;
		set => Visibility = value;
	}

	double IWinView.Width
	{
		get => Width;
		set => Width = value;
	}

	bool IWinView.IsLoaded => IsLoaded;

	event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
	{
		add => DataContextChanged += value;
		remove => DataContextChanged -= value;
	}

	event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
	{
		add => IsVisibleChanged += value;
		remove => IsVisibleChanged -= value;
	}

	event MouseButtonEventHandler IWinView.MouseDown
	{
		add => MouseDown += value;
		remove => MouseDown -= value;
	}

	event MouseButtonEventHandler IWinView.MouseUp
	{
		add => MouseUp += value;
		remove => MouseUp -= value;
	}

	event RoutedEventHandler IWinView.Loaded
	{
		add => Loaded += value;
		remove => Loaded -= value;
	}

	#endregion
}
