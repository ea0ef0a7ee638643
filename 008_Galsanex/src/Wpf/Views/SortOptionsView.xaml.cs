/*
 * Serves as the view for SortOptionsViewModel. It finds its view model from a held field, or else
 * from DataContext, reading DataContext on the dispatcher thread when called from another thread.
 * The explicit IWinView and IView members pass straight through to this element's own WPF
 * properties and events, so code holding only the interface reads and changes the real control.
 */
using Galsanex.ViewModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Wpf;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Galsanex.Wpf.Views
	{
	[AutoView(viewModelType: typeof(SortOptionsViewModel))]
	public partial class SortOptionsView: IView<SortOptionsViewModel>, IWinView<SortOptionsViewModel>
		{
		/// <summary>
		/// Preferred source for ViewModel. While it is null, every ViewModel read falls back to
		/// casting DataContext again.
		/// </summary>
		private SortOptionsViewModel _boundViewModel;

		public SortOptionsView()
			{
			this.InitializeComponent();
			}

		/// <summary>
		/// Yields null when the field is unset and DataContext is missing or holds some other type,
		/// so callers must handle null.
		/// </summary>
		public SortOptionsViewModel ViewModel => this._boundViewModel ?? this.SafeCastDataContext();

		IViewModel IView.ViewModel => this.ViewModel;

		private SortOptionsViewModel SafeCastDataContext()
			{
			// DataContext is a dependency property and may only be read on the UI thread.
			// CheckAccess skips the dispatcher round trip when the caller is already there.
			// Otherwise Invoke blocks the calling thread until the dispatcher runs the read.
			return this.Dispatcher.CheckAccess() ? this.DataContext as SortOptionsViewModel : this.Dispatcher.Invoke(() => this.DataContext as SortOptionsViewModel);
			}

		/// <summary>
		/// The direct cast throws InvalidCastException for any view model other than
		/// SortOptionsViewModel, rather than binding nothing.
		/// </summary>
		void IView.BindViewModel(IViewModel viewModel) => this.BindViewModel((SortOptionsViewModel)viewModel);

		private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
			var viewModel = sender as SortOptionsViewModel;
			}

		#region IWinView<SortOptionsViewModel> Members

		#region Framework Implementation

		/// <summary>
		/// Explicit implementations, so these members are reached only through an IWinView
		/// reference. Each reads or writes the matching FrameworkElement member with no extra
		/// state.
		/// </summary>
		double IWinView.ActualHeight => this.ActualHeight;

		double IWinView.ActualWidth => this.ActualWidth;

		double IWinView.Height
			{
			get
				{
				return this.Height;
				}
			set
				{
				this.Height = value;
				}
			}

		HorizontalAlignment IWinView.HorizontalAlignment
			{
			get
				{
				return this.HorizontalAlignment;
				}
			set
				{
				this.HorizontalAlignment = value;
				}
			}

		bool IWinView.IsFocused => this.IsFocused;

		bool IWinView.IsVisible => this.IsVisible;

		Thickness IWinView.Margin
			{
			get
				{
				return this.Margin;
				}
			set
				{
				this.Margin = value;
				}
			}

		double IWinView.MaxHeight
			{
			get
				{
				return this.MaxHeight;
				}
			set
				{
				this.MaxHeight = value;
				}
			}

		double IWinView.MaxWidth
			{
			get
				{
				return this.MaxWidth;
				}
			set
				{
				this.MaxWidth = value;
				}
			}

		double IWinView.MinHeight
			{
			get
				{
				return this.MinHeight;
				}
			set
				{
				this.MinHeight = value;
				}
			}

		double IWinView.MinWidth
			{
			get
				{
				return this.MinWidth;
				}
			set
				{
				this.MinWidth = value;
				}
			}

		object IWinView.Tag
			{
			get
				{
				return this.Tag;
				}
			set
				{
				this.Tag = value;
				}
			}

		VerticalAlignment IWinView.VerticalAlignment
			{
			get
				{
				return this.VerticalAlignment;
				}
			set
				{
				this.VerticalAlignment = value;
				}
			}

		Visibility IWinView.Visibility
			{
			get
				{
				return this.Visibility;
				}
			set
				{
				this.Visibility = value;
				}
			}

		double IWinView.Width
			{
			get
				{
				return this.Width;
				}
			set
				{
				this.Width = value;
				}
			}

		bool IWinView.IsLoaded => this.IsLoaded;

		/// <summary>
		/// The add and remove accessors subscribe handlers to the element's own event. A handler
		/// added through IWinView must be removed the same way, or through the element itself.
		/// </summary>
		event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
			{
			add
				{
				this.DataContextChanged += value;
				}
			remove
				{
				this.DataContextChanged -= value;
				}
			}

		event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
			{
			add
				{
				this.IsVisibleChanged += value;
				}
			remove
				{
				this.IsVisibleChanged -= value;
				}
			}

		event MouseButtonEventHandler IWinView.MouseDown
			{
			add
				{
				this.MouseDown += value;
				}
			remove
				{
				this.MouseDown -= value;
				}
			}

		event MouseButtonEventHandler IWinView.MouseUp
			{
			add
				{
				this.MouseUp += value;
				}
			remove
				{
				this.MouseUp -= value;
				}
			}

		event RoutedEventHandler IWinView.Loaded
			{
			add
				{
				this.Loaded += value;
				}
			remove
				{
				this.Loaded -= value;
				}
			}
        #endregion

        #endregion

        }
	}
