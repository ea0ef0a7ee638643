/*
 * Connects an ExportOptionsViewModel's SaveFileClicked event to a WPF save-file dialog. Whenever
 * the DataContext changes or the control gets a new parent, InvalidateDataContext unsubscribes
 * from the previous view model and subscribes to the current one, so the `_viewModel` field
 * carries at most one handler. When the control is removed from the visual tree, that handler is
 * detached. When the event fires, ShowSaveFileDialog runs inside the event args' HandleAsync and
 * either passes the chosen path back through the args or marks the request canceled. The remaining
 * members expose the control's own events and layout properties through IView and IWinView.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Wpf;
using Microsoft.Win32;
using Galsanex.ViewModel;
using Galsanex.Wpf.Properties;
using IViewModel = DorneBex.Mvvm.ViewModel.IViewModel;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for ExportOptionsView.xaml
	/// </summary>
	[AutoView( typeof( ExportOptionsViewModel ) )]
	public partial class ExportOptionsView : UserControl, IView<ExportOptionsViewModel>, IView, IWinView<ExportOptionsViewModel>, IWinView
	{
		/// <summary>
		/// Holds the instance that was subscribed, so the handler is later removed from the same
		/// object it was added to, even after DataContext has changed.
		/// </summary>
		private ExportOptionsViewModel _viewModel;
		/// <summary>
		/// When non-null, the ViewModel getter returns this instead of reading DataContext.
		/// </summary>
		private ExportOptionsViewModel _boundViewModel;

		public ExportOptionsView()
		{
			// Subscribing before InitializeComponent means a DataContext assigned while the XAML
			// loads also triggers a subscription.
			DataContextChanged += OnDataContextChanged;
			InitializeComponent();
		}

		/// <summary>
		/// Override the OnVisualParentChanged to get around an odd inheritance issue with the data context
		/// </summary>
		protected override void OnVisualParentChanged( DependencyObject oldParent )
		{
			base.OnVisualParentChanged( oldParent );

			// if this view is being removed from the visual tree, drop its view model reference
			if( Parent is null )
			{
				// The SaveFileClicked subscription is removed along with the field; it is attached
				// again by InvalidateDataContext when the view is reparented.
				if( _viewModel != null )
				{
					_viewModel.SaveFileClicked -= OnSaveClicked;
				}
				_viewModel = null;
				return;
			}

			// Joining a parent re-reads DataContext, which restores the subscription dropped when
			// the view was removed.
			InvalidateDataContext();
		}

		private void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs )
		{
			InvalidateDataContext();
		}

		private void InvalidateDataContext()
		{
			// Unsubscribing first means re-reading the same view model removes one handler and
			// adds one, so repeated calls never stack handlers.
			if( _viewModel != null )
			{
				_viewModel.SaveFileClicked -= OnSaveClicked;
			}

			// Any DataContext other than an ExportOptionsViewModel yields null, which leaves no
			// subscription.
			_viewModel = DataContext as ExportOptionsViewModel;

			if( _viewModel != null )
			{
				_viewModel.SaveFileClicked += OnSaveClicked;
			}
		}

		/// <summary>
		/// Being async void, this handler cannot be awaited by whatever raises the event; the
		/// outcome reaches the view model only through calls on e.
		/// </summary>
		private async void OnSaveClicked( object sender, BrowseFileEventArgs e )
		{
			await ShowSaveFileDialog( e );
		}

		/// <summary>
		/// Shows a save file dialog using the WPF file dialog
		/// </summary>
		public static async Task ShowSaveFileDialog( BrowseFileEventArgs e )
		{
			// The dialog work is passed as a delegate, so e decides how it runs;
			// ConfigureAwait(false) lets the continuation resume off the UI thread.
			await e.HandleAsync( async () =>
			{

				// Falls back to the localized resource title when e.Title is null; AddExtension
				// lets the dialog append an extension when the typed name has none.
				var dialog = new SaveFileDialog
				{
					FileName = e.FileName,
					AddExtension = true,
					CheckPathExists = true,
					Title = e.Title ?? StringResources.ExportOptions_SaveFileTitle
				};

				if( e.FileFormats != null )
				{
					// The filter is set only when formats are supplied; otherwise the dialog shows
					// no filter.
					dialog.Filter = e.ToFilter();
				}

				// Show save file dialog box
				bool? result = dialog.ShowDialog( MainWindow.Main );

				// Process save file dialog box results
				if( result ?? false )
				{
					// ShowDialog returns null or false when the dialog is closed without saving,
					// so only true hands the chosen full path back.
					await e.NotifyBrowseCompleteAsync( dialog.FileName ).ConfigureAwait( false );
				}
				else
				{
					// Tells the caller explicitly that no file was chosen.
					e.Canceled = true;
				}
			} ).ConfigureAwait( false );
		}

		#region IView

		/// <summary>
		/// The non-generic ViewModel goes through the typed property, so both return the same
		/// object.
		/// </summary>
		IViewModel IView.ViewModel => ((IView<ExportOptionsViewModel>) this).ViewModel;

		private ExportOptionsViewModel SafeCastDataContext()
		{
			// DataContext is a dependency property and can only be read on the control's own
			// thread; from other threads Dispatcher.Invoke marshals the read and blocks until the
			// UI thread runs it.
			if( Dispatcher.CheckAccess() )
			{
				return DataContext as ExportOptionsViewModel;
			}

			return Dispatcher.Invoke( () => DataContext as ExportOptionsViewModel );
		}

		void IView.BindViewModel( IViewModel viewModel )
		{
			// This is a direct cast, so a view model of any other type throws
			// InvalidCastException.
			BindViewModel( (ExportOptionsViewModel) viewModel );
		}

		private void WhenViewModelPropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
		{
			var viewModel = sender as ExportOptionsViewModel;
		}

		/// <inheritdoc />
		event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
		{
			// The explicit IWinView members forward to the inherited WPF members, so a caller that
			// holds only an IWinView still reaches the control's real events and properties.
			add => base.DataContextChanged += value;
			remove => base.DataContextChanged -= value;
		}

		/// <inheritdoc />
		public ExportOptionsViewModel ViewModel
		{
			// Unlike the dialog wiring, which uses _viewModel, this reads DataContext afresh, from
			// any thread, when nothing is bound.
			get => _boundViewModel ?? SafeCastDataContext();
		}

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
		bool IWinView.IsLoaded => base.IsLoaded;
		bool IWinView.IsVisible => base.IsVisible;

		/// <inheritdoc />
		event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
		{
			add => base.IsVisibleChanged += value;
			remove => base.IsVisibleChanged -= value;
		}

		/// <inheritdoc />
		event MouseButtonEventHandler IWinView.MouseDown
		{
			add => base.MouseDown += value;
			remove => base.MouseDown -= value;
		}

		/// <inheritdoc />
		event MouseButtonEventHandler IWinView.MouseUp
		{
			add => base.MouseUp += value;
			remove => base.MouseUp -= value;
		}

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

		/// <inheritdoc />
		event RoutedEventHandler IWinView.Loaded
		{
			add => base.Loaded += value;
			remove => this.Loaded -= value;
		}

		#endregion
	}
}
