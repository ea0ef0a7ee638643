/*
 * Code-behind for a view bound to UserAccountMenuViewModel: a button click opens that button's
 * context menu, and the control is exposed through IView and IWinView. ViewModel prefers the bound
 * field and falls back to reading DataContext on the UI thread. Each IWinView member forwards to
 * the control's own WPF property or event of the same name.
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

namespace Galsanex.Wpf.Views;

[AutoView(typeof(UserAccountMenuViewModel))]
public partial class UserAccountMenuView : IView<UserAccountMenuViewModel>, IWinView<UserAccountMenuViewModel>
{
	private UserAccountMenuViewModel? _boundViewModel;

	public UserAccountMenuView()
	{
		InitializeComponent();
	}

	private void Button_Click(object sender, RoutedEventArgs e)
	{
		var button = (Button)sender;
		// The button must carry a ContextMenu; without one, menu is null and the next line throws.
		var menu = button.ContextMenu;
		// A menu opened in code rather than by a right click does not get its PlacementTarget
		// filled in, so it is set to the button before IsOpen makes the menu appear.
		menu.PlacementTarget = button;
		menu.IsOpen = true;
	}

	#region IView implementation

	public UserAccountMenuViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

	IViewModel IView.ViewModel => ViewModel;

	private UserAccountMenuViewModel? SafeCastDataContext()
	{
		// Reading DataContext is only allowed on the dispatcher's thread, so from any other thread
		// the cast runs there through a blocking Invoke. A DataContext of another type gives null.
		return Dispatcher.CheckAccess()
			? DataContext as UserAccountMenuViewModel
			: Dispatcher.Invoke(() => DataContext as UserAccountMenuViewModel);
	}

	void IView.BindViewModel(IViewModel viewModel)
	{
		// Any view model other than UserAccountMenuViewModel makes this cast throw
		// InvalidCastException.
		BindViewModel((UserAccountMenuViewModel)viewModel);
	}

	private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		var viewModel = sender as UserAccountMenuViewModel;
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
	event RoutedEventHandler? IWinView.Loaded { add => Loaded += value; remove => this.Loaded -= value; }
}
