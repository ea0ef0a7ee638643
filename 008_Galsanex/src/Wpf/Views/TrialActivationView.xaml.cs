/*
 * Code-behind for a view bound to TrialActivationViewModel: it opens clicked hyperlinks in the
 * system's default handler and exposes the control through IView and IWinView. Callers get the
 * view model through ViewModel, which prefers the bound field and otherwise reads DataContext on
 * the UI thread. They reach size, layout, visibility and events through IWinView members that
 * forward to the control's own WPF members.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(TrialActivationViewModel))]
public partial class TrialActivationView : IView<TrialActivationViewModel>, IWinView<TrialActivationViewModel>
{
	private TrialActivationViewModel? _boundViewModel;

	public TrialActivationView()
	{
		InitializeComponent();
	}

	private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
	{
		// UseShellExecute hands the URI to the operating system's shell, which opens it with the
		// default handler for its scheme rather than trying to run it as an executable.
		System.Diagnostics.Process.Start(
			new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
			{
				UseShellExecute = true
			}
		);
		// Marking the event handled stops the routed event from reaching further handlers up the
		// element tree.
		e.Handled = true;
	}

	#region IView implementation

	public TrialActivationViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

	IViewModel IView.ViewModel => ViewModel;

	private TrialActivationViewModel? SafeCastDataContext()
	{
		// DataContext is a dependency property, so it can only be read on the dispatcher's thread.
		// From any other thread the read is sent there with Invoke, which blocks until it returns.
		// A DataContext of another type yields null.
		return Dispatcher.CheckAccess()
			? DataContext as TrialActivationViewModel
			: Dispatcher.Invoke(() => DataContext as TrialActivationViewModel);
	}

	void IView.BindViewModel(IViewModel viewModel)
	{
		// The cast throws InvalidCastException when given any other view model type.
		BindViewModel((TrialActivationViewModel)viewModel);
	}

	private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		var viewModel = sender as TrialActivationViewModel;
	}

	#endregion

	double IWinView.ActualHeight => ActualHeight;
	double IWinView.ActualWidth => ActualWidth;
	double IWinView.Height { get => Height; set => Height = value; }
	HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }
	bool IWinView.IsFocused => IsFocused;
	bool IWinView.IsVisible => IsVisible;
	Thickness IWinView.Margin { get => Margin; set => Margin = value; }
	double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }
	double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }
	double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }
	double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }
	object? IWinView.Tag { get => Tag; set => Tag = value; }
	VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
	Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
	double IWinView.Width { get => Width; set => Width = value; }

	bool IWinView.IsLoaded => IsLoaded;

	event DependencyPropertyChangedEventHandler? IWinView.DataContextChanged { add => DataContextChanged += value; remove => DataContextChanged -= value; }
	event DependencyPropertyChangedEventHandler? IWinView.IsVisibleChanged { add => IsVisibleChanged += value; remove => IsVisibleChanged -= value; }
	event MouseButtonEventHandler? IWinView.MouseDown { add => MouseDown += value; remove => MouseDown -= value; }
	event MouseButtonEventHandler? IWinView.MouseUp { add => MouseUp += value; remove => MouseUp -= value; }
	event RoutedEventHandler? IWinView.Loaded { add => Loaded += value; remove => Loaded -= value; }
}
