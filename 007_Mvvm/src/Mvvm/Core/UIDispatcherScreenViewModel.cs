/*
 * Screen view model that passes each property change notification to
 * System.Mvvm.Current.BeginInvokeOnUI instead of raising it directly.
 */
using System.Runtime.CompilerServices;
using Mvvm.Core.ViewModel;

namespace Mvvm.Core
{
    public abstract class UIDispatcherScreenViewModel<T> : ScreenViewModel<T> where T : ScreenChangeMessage
    {
        public override void RaisePropertyChanged([CallerMemberName] string propertyName = null) => 
            System.Mvvm.Current.BeginInvokeOnUI(() => base.RaisePropertyChanged(propertyName));
    }
}
