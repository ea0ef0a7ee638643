/*
 * The save filter dialog view, which keeps focus and selection on the filter name box. When its
 * DataContext becomes a change-notifying view model, it selects the name text and listens for
 * property changes. Each change to "Message" queues a focus and select-all on the dispatcher.
 */
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for SaveFilterView.xaml
/// </summary>
[DorneBex.Core.AutoView(typeof(ViewModel.Filtering.SaveFilterViewModel))]
public partial class SaveFilterView : UserControl, IWinView<ViewModel.Filtering.SaveFilterViewModel>
{
   public SaveFilterView()
   {
      this.DataContextChanged += OnDataContextChange;
      InitializeComponent();
   }

   private void OnDataContextChange(object sender, DependencyPropertyChangedEventArgs e)
   {
      if (this.DataContext is INotifyPropertyChanged dataModel)
      {
         FilterNameBox.SelectAll();
         // Each DataContext that notifies changes gets its own subscription here.
         dataModel.PropertyChanged += OnViewModelPropertyChanged;
      }
   }

   private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
   {
      // this avoids a race condition where the control focus happens before the UI is visible
      if (e.PropertyName!.Equals("Message"))
         this.Dispatcher.InvokeAsync(InvalidateFocus);
   }

   /// <summary>
   /// Runs from the dispatcher queue after the current work, so the box can take focus once it is
   /// shown; selecting all lets typing replace the old name.
   /// </summary>
   private void InvalidateFocus()
   {
      FilterNameBox.Focus();
      FilterNameBox.SelectAll();
   }
}
