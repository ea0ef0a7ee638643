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
