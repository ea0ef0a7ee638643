/*
 * Adds ObserveOnUI, which delivers an observable's notifications on MainThreadScheduler.Default.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace Galsanex
{
    public static class ObservableExtensions
    {
        public static IObservable<T> ObserveOnUI<T>(this IObservable<T> observable)
        {
            return observable.ObserveOn(MainThreadScheduler.Default);
        }
    }
}
