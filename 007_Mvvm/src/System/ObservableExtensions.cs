using System.Reactive.Linq;

namespace System
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Exposes the latest value of the source as a property of <paramref name="owner"/>.
        /// </summary>
        public static global::Mvvm.Core.ViewModel.ReadOnlyObservableProperty<T> AsReadOnlyObservableProperty<T>(
            this IObservable<T> source, DorneBex.Mvvm.ViewModel.ViewModelBase owner, string propertyName) =>
            new(source, owner, propertyName);
    }
}
