/*
 * Code-behind for the view that the AutoView attribute pairs with ImportFlowViewModel. It exposes
 * that view model, and the control's own layout surface, through the IView and IWinView
 * interfaces. ViewModel returns an explicitly held instance if there is one, and otherwise reads
 * it from DataContext, moving to the UI thread when needed. IView.BindViewModel casts the incoming
 * view model and passes it to BindViewModel. The rest are explicit interface members that forward
 * each property and event to the inherited WPF members, so code holding only the interface still
 * acts on the real control.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Import
{
	[AutoView(typeof(ImportFlowViewModel))]
	public partial class ImportFlowView : UserControl, IView<ImportFlowViewModel>, IWinView<ImportFlowViewModel>
	{

		public ImportFlowView()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Explicitly held view model; while it is null, ViewModel falls back to casting
		/// DataContext, so the result changes whenever DataContext changes.
		/// </summary>
		private ImportFlowViewModel? _boundViewModel;

		public ImportFlowViewModel? ViewModel { get { return this._boundViewModel ?? this.SafeCastDataContext(); } }

		IViewModel? IView.ViewModel { get { return this.ViewModel; } }

		private ImportFlowViewModel? SafeCastDataContext()
		{
			// DataContext is a dependency property that may only be read on the dispatcher's
			// thread. From another thread, the read is marshalled with Dispatcher.Invoke, which
			// blocks the caller until the UI thread has run it.
			if (!this.Dispatcher.CheckAccess())
			{
				return this.Dispatcher.Invoke(() => this.DataContext as ImportFlowViewModel);
			}

			// An as-cast, so a null DataContext, or one of any other type, yields null instead of
			// throwing.
			return this.DataContext as ImportFlowViewModel;
		}

		void IView.BindViewModel(IViewModel viewModel)
		{
			// The explicit cast throws InvalidCastException if the view model is not an
			// ImportFlowViewModel, so a mismatched view model is rejected before any binding
			// happens.
			this.BindViewModel((ImportFlowViewModel)viewModel);
		}

		private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs? e)
		{
			var viewModel = sender as ImportFlowViewModel;
		}

		/// <summary>
		/// From here on, each IWinView member forwards to the inherited WPF member of the same
		/// name. Setters write the control's real properties, so a size, margin or visibility set
		/// through the interface takes effect on screen.
		/// </summary>
		double IWinView.ActualHeight { get { return this.ActualHeight; } }

		double IWinView.ActualWidth { get { return this.ActualWidth; } }

		double IWinView.Height { get { return this.Height; } set { this.Height = value; } }

		HorizontalAlignment IWinView.HorizontalAlignment { get { return this.HorizontalAlignment; } set { this.HorizontalAlignment = value; } }

		bool IWinView.IsFocused { get { return this.IsFocused; } }

		bool IWinView.IsVisible { get { return this.IsVisible; } }

		Thickness IWinView.Margin { get { return this.Margin; } set { this.Margin = value; } }

		double IWinView.MaxHeight { get { return this.MaxHeight; } set { this.MaxHeight = value; } }

		double IWinView.MaxWidth { get { return this.MaxWidth; } set { this.MaxWidth = value; } }

		double IWinView.MinHeight { get { return this.MinHeight; } set { this.MinHeight = value; } }

		double IWinView.MinWidth { get { return this.MinWidth; } set { this.MinWidth = value; } }

		object IWinView.Tag { get { return this.Tag; } set { this.Tag = value; } }

		VerticalAlignment IWinView.VerticalAlignment { get { return this.VerticalAlignment; } set { this.VerticalAlignment = value; } }

		Visibility IWinView.Visibility { get { return this.Visibility; } set { this.Visibility = value; } }

		double IWinView.Width { get { return this.Width; } set { this.Width = value; } }

		bool IWinView.IsLoaded { get { return this.IsLoaded; } }

		event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
		{
			// Handlers go straight onto the WPF event, so removing one through the interface
			// detaches it from the same event it was added to.
			add { this.DataContextChanged += value; }
			remove { this.DataContextChanged -= value; }
		}

		event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
		{
			add { this.IsVisibleChanged += value; }
			remove { this.IsVisibleChanged -= value; }
		}

		event System.Windows.Input.MouseButtonEventHandler IWinView.MouseDown
		{
			add { this.MouseDown += value; }
			remove { this.MouseDown -= value; }
		}

		event System.Windows.Input.MouseButtonEventHandler IWinView.MouseUp
		{
			add { this.MouseUp += value; }
			remove { this.MouseUp -= value; }
		}

		event RoutedEventHandler IWinView.Loaded
		{
			// A handler attached after the control has already loaded misses this event;
			// IWinView.IsLoaded above lets a caller check that first.
			add { this.Loaded += value; }
			remove { this.Loaded -= value; }
		}
	}
}
