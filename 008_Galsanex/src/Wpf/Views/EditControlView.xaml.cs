/*
 * Code-behind for the edit-trait screen, registered for EditTraitScreenViewModel through the
 * AutoView attribute. ViewModel returns the bound view model when one is set. Otherwise it reads
 * DataContext as that type and yields null if DataContext holds anything else.
 */
using System.ComponentModel;
using System.Windows;
using DevExpress.Xpf.Editors;
using Galsanex.ViewModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace Galsanex.Wpf.Views
{
   [AutoView(typeof(EditTraitScreenViewModel))]
   public partial class EditControlView : IView<EditTraitScreenViewModel>
   {
      public EditControlView()
      {
         InitializeComponent();
      }

      private EditTraitScreenViewModel _boundViewModel;
      public EditTraitScreenViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();
      IViewModel IView.ViewModel => ViewModel;

      private EditTraitScreenViewModel SafeCastDataContext()
      {
         // DataContext can only be read on the UI thread, so calls from other threads are
         // marshalled through the Dispatcher and block until it answers.
         if (Dispatcher.CheckAccess())
         {
            return this.DataContext as EditTraitScreenViewModel;
         }

         return Dispatcher.Invoke(() => this.DataContext as EditTraitScreenViewModel);
      }

      void IView.BindViewModel(IViewModel viewModel)
      {
         BindViewModel((EditTraitScreenViewModel) viewModel);
      }

      private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         var ctx = sender as EditTraitScreenViewModel;
      }
   }
}
