/*
 * Code-behind for a WPF user control that serves as a view for WorkspaceHostDialogViewModel
 * through IView and IWinView. ViewModel prefers the _boundViewModel field and falls back to
 * casting DataContext, doing that cast on the control's dispatcher thread when called from another
 * thread. The IWinView layout properties and events are explicit pass-throughs to the UserControl
 * base, so setting one through the interface changes the real control.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// A user control.
	/// </summary>
	[AutoView(typeof(WorkspaceHostDialogViewModel))]
	public partial class WorkspaceHostDialogView : System.Windows.Controls.UserControl, IView<WorkspaceHostDialogViewModel>, IWinView<WorkspaceHostDialogViewModel>
	{
		/// <summary>
		/// Checked first by ViewModel; DataContext is consulted only while this is null.
		/// </summary>
		private WorkspaceHostDialogViewModel? _boundViewModel;

		public WorkspaceHostDialogView()
		{
			InitializeComponent();            
		}

		/// <summary>
		/// Null results when the field is null and DataContext is empty or holds another type.
		/// </summary>
		public WorkspaceHostDialogViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

		IViewModel IView.ViewModel => ViewModel;

		/// <summary>
		/// The cast must run on the control's owning thread. CheckAccess reports whether it already
		/// does; if not, Dispatcher.Invoke executes the cast there synchronously, so a busy UI
		/// thread stalls the caller. The as operator turns a missing or mismatched DataContext into
		/// null.
		/// </summary>
		private WorkspaceHostDialogViewModel? SafeCastDataContext()
		{
			return CheckAccess() ? DataContext as WorkspaceHostDialogViewModel : Dispatcher.Invoke(() => DataContext as WorkspaceHostDialogViewModel);
		}

		/// <summary>
		/// Casting directly means a view model of the wrong type raises InvalidCastException, while
		/// a null argument passes on as null.
		/// </summary>
		void IView.BindViewModel(IViewModel viewModel)
		{
			BindViewModel((WorkspaceHostDialogViewModel)viewModel);
		}

		private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			// Ignores notifications whose sender is not a WorkspaceHostDialogViewModel.
			if (sender is not WorkspaceHostDialogViewModel vm)
			{
				return;
			}
		}

		/// <summary>
		/// Each explicit IWinView member uses base to reach the inherited UserControl member, so
		/// values read or set here are the control's live ones.
		/// </summary>
		double IWinView.ActualHeight => base.ActualHeight;

		double IWinView.ActualWidth => base.ActualWidth;

		double IWinView.Height
		{
			get => base.Height;
			set => base.Height = value;
		}

		HorizontalAlignment IWinView.HorizontalAlignment
		{
			get => base.HorizontalAlignment;
			set => base.HorizontalAlignment = value;
		}

		bool IWinView.IsFocused => base.IsFocused;

		bool IWinView.IsVisible => base.IsVisible;

		Thickness IWinView.Margin
		{
			get => base.Margin;
			set => base.Margin = value;
		}

		double IWinView.MaxHeight
		{
			get => base.MaxHeight;
			set => base.MaxHeight = value;
		}

		double IWinView.MaxWidth
		{
			get => base.MaxWidth;
			set => base.MaxWidth = value;
		}

		double IWinView.MinHeight
		{
			get => base.MinHeight;
			set => base.MinHeight = value;
		}

		double IWinView.MinWidth
		{
			get => base.MinWidth;
			set => base.MinWidth = value;
		}

		object IWinView.Tag
		{
			get => base.Tag;
			set => base.Tag = value;
		}

		VerticalAlignment IWinView.VerticalAlignment
		{
			get => base.VerticalAlignment;
			set => base.VerticalAlignment = value;
		}

		Visibility IWinView.Visibility
		{
			get => base.Visibility;
			set => base.Visibility = value;
		}

		double IWinView.Width
		{
			get => base.Width;
			set => base.Width = value;
		}

		bool IWinView.IsLoaded => base.IsLoaded;

		/// <summary>
		/// Subscriptions made through IWinView land on the control's WPF events, and detaching
		/// needs the same delegate that was attached.
		/// </summary>
		event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
		{
			add => base.DataContextChanged += value;
			remove => base.DataContextChanged -= value;
		}

		event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
		{
			add => base.IsVisibleChanged += value;
			remove => base.IsVisibleChanged -= value;
		}

		event MouseButtonEventHandler IWinView.MouseDown
		{
			add => base.MouseDown += value;
			remove => base.MouseDown -= value;
		}

		event MouseButtonEventHandler IWinView.MouseUp
		{
			add => base.MouseUp += value;
			remove => base.MouseUp -= value;
		}

		event RoutedEventHandler IWinView.Loaded
		{
			add => base.Loaded += value;
			remove => base.Loaded -= value;
		}

    }
}
