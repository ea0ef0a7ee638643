using System;
using System.Reactive.Linq;
using Xamarin.Forms;

namespace Galsanex
{
    /// <summary>
    /// This class provides extension methods for any class derived from <see cref="BindableObject"/>.
    /// </summary>
    public static class BindableObjectExtensions
    {
        /// <summary>
        /// An <see cref="IObservable{T}"/> which is signaled whenever the <see cref="BindableObject.PropertyChanged"/> event is raised.
        /// </summary>
        /// <param name="bindableObject">A <see cref="BindableObject"/> for which to listen to PropertyChanged events</param>
        /// <returns>An <see cref="IObservable{T}"/> of property name changes</returns>
        public static IObservable<string> ObservePropertyChanged(this BindableObject bindableObject)
        {
            // Every subscription attaches its own handler and disposing it detaches that handler.
            // The sender is dropped and only the property name is emitted, which may be null or
            // empty when all properties changed.
            return Observable.FromEvent<System.ComponentModel.PropertyChangedEventHandler,
                              System.ComponentModel.PropertyChangedEventArgs>(h => (sender, e) => h(e),
                                                                              h => bindableObject.PropertyChanged += h,
                                                                              h => bindableObject.PropertyChanged -= h)
                             .Select(args => args.PropertyName);
        }

        /// <summary>
        /// Binds <paramref name="targetProperty"/> to <paramref name="path"/> on <paramref name="source"/>
        /// rather than on the binding context.
        /// </summary>
        public static void SetBinding(this BindableObject bindableObject, BindableProperty targetProperty, string path, object source)
        {
            bindableObject.SetBinding(targetProperty, new Binding(path, source: source));
        }
    }
}
