using System.Runtime.CompilerServices;
using Mvvm.Core.ViewModel;

namespace Mvvm.Core
{
    /// <summary>
    /// View model that raises its property change notifications on the UI thread
    /// </summary>
    public abstract class UIDispatcherViewModelBase : ViewModel.ViewModel
    {
        /// <summary>
        /// The notification is queued to the UI thread, not raised at once. Listeners may see it
        /// after the property setter has returned.
        /// </summary>
        public override void RaisePropertyChanged([CallerMemberName] string propertyName = null) => 
            System.Mvvm.Current.BeginInvokeOnUI(() => base.RaisePropertyChanged(propertyName));
    }
}
