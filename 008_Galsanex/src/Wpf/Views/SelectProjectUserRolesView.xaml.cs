/*
 * Code-behind for the view of a SelectProjectUserRolesViewModel, which exposes that view model
 * through the IView and IWinView interfaces.
 */
using System.ComponentModel;
using System.Windows.Controls;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
	[AutoView(typeof(SelectProjectUserRolesViewModel))]
	public partial class SelectProjectUserRolesView : UserControl, IView<SelectProjectUserRolesViewModel>, IWinView<SelectProjectUserRolesViewModel>
	{
		public SelectProjectUserRolesView()
		{
			InitializeComponent();
		}

		private SelectProjectUserRolesViewModel? _boundViewModel;
		/// <summary>
		/// Uses the stored bound view model when there is one; otherwise it casts the DataContext,
		/// which gives null for any other type.
		/// </summary>
		public SelectProjectUserRolesViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
		IViewModel IView.ViewModel => ViewModel;

		private SelectProjectUserRolesViewModel? SafeCastDataContext()
		{
			// DataContext is read on the UI thread, so callers on other threads block on
			// Dispatcher.Invoke.
			return Dispatcher.CheckAccess()
				? DataContext as SelectProjectUserRolesViewModel
				: Dispatcher.Invoke<SelectProjectUserRolesViewModel>(() => DataContext as SelectProjectUserRolesViewModel);
		}

		void IView.BindViewModel(IViewModel viewModel)
		{
			// The cast throws InvalidCastException for any other view-model type.
			BindViewModel((SelectProjectUserRolesViewModel) viewModel);
		}

		private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (sender is not SelectProjectUserRolesViewModel viewModel)
			{
				return;
			}

		}
	}
}
