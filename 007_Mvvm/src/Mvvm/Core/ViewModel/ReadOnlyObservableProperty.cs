using System;
using System.Reactive.Subjects;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    /// Exposes a current Value together with an observable whose subscribers receive values
    /// replayed from the inner subject.
    /// </summary>
    public sealed class ReadOnlyObservableProperty<T> : IDisposable, IObservable<T>
    {
        private readonly IDisposable _disposable;
        private readonly ReplaySubject<T> _innerObservable;
        public T Value { get; private set; }

        /// <summary>
        /// Follows <paramref name="source"/>: each value becomes Value, then the owner raises
        /// PropertyChanged for <paramref name="propertyName"/>, then subscribers receive it. The
        /// latest value is replayed to late subscribers.
        /// </summary>
        public ReadOnlyObservableProperty(IObservable<T> source, DorneBex.Mvvm.ViewModel.ViewModelBase owner, string propertyName)
        {
            _innerObservable = new ReplaySubject<T>(1);
            _disposable = source.Subscribe(value =>
            {
                Value = value;
                owner.RaisePropertyChanged(propertyName);
                _innerObservable.OnNext(value);
            }, _innerObservable.OnError, _innerObservable.OnCompleted);
        }

        /// <summary>
        /// Disposes the source subscription first, so nothing is pushed into the subject after the
        /// subject is disposed.
        /// </summary>
        public void Dispose()
        {
            _disposable.Dispose();
            _innerObservable.Dispose();
        }

        public IDisposable Subscribe(IObserver<T> observer) { return _innerObservable.Subscribe(observer); }
    }
}
