/*
 * Turns PropertyChanged into an observable. Each subscription attaches its own handler that
 * forwards the event args, and disposing the subscription detaches it.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace System.ComponentModel
{
    public static class NotifyPropertyChangedExtensions
    {
        public static IObservable<PropertyChangedEventArgs> ObservePropertyChanged(this INotifyPropertyChanged notifyPropertyChanged)
            => Observable.Create<PropertyChangedEventArgs>(o =>
            {
                PropertyChangedEventHandler handler = (sender, args) =>
                    o.OnNext(args);
                notifyPropertyChanged.PropertyChanged += handler;

                return Disposable.Create(() =>
                    notifyPropertyChanged.PropertyChanged -= handler);
            });
    }
}
