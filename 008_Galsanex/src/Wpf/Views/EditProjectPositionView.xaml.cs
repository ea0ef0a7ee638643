/*
 * Code-behind for the project-position editor, registered for EditProjectPositionViewModel via
 * AutoView. ViewModel prefers the bound view model and falls back to casting DataContext, giving
 * null for any other type.
 */
using DevExpress.Xpf.Editors;
using Galsanex.ViewModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows;

namespace Galsanex.Wpf.Views
{
	[AutoView(typeof(EditProjectPositionViewModel))]
   public partial class EditProjectPositionView : IView<EditProjectPositionViewModel>
   {
		public EditProjectPositionView()
		{
			InitializeComponent();
		}

      /// <summary>
      /// Gives keyboard focus to the sender once it has loaded, if it is a TextEdit; any other
      /// sender is ignored.
      /// </summary>
      private void OnLatitudeEditLoaded(object sender, RoutedEventArgs e)
      {
         (sender as TextEdit)?.Focus();
      }

      private EditProjectPositionViewModel _boundViewModel;
		public EditProjectPositionViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
		IViewModel IView.ViewModel => ViewModel;

		private EditProjectPositionViewModel SafeCastDataContext()
		{
			// Off the UI thread, the DataContext read is marshalled through the Dispatcher and
			// blocks until it completes.
			if (Dispatcher.CheckAccess())
			{
				return DataContext as EditProjectPositionViewModel;
			}

			return Dispatcher.Invoke(() => DataContext as EditProjectPositionViewModel);
		}

		void IView.BindViewModel(IViewModel viewModel)
		{
			BindViewModel((EditProjectPositionViewModel) viewModel);
		}

		private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var ctx = sender as EditProjectPositionViewModel;
		}
   }
}
