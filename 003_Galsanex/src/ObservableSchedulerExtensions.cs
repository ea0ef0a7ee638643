using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using DorneBex.Mvvm;
using ProjNet.CoordinateSystems.Transformations;

namespace Galsanex
{
    public static class ObservableSchedulerExtensions
    {
        // This is an adaptation from Akavache.  They do this directly by making a scheduler using Device.Dispatcher
        // We can't do that here though so just using our application to dispatch and passing it up the chain.
        static readonly ConcurrentDictionary<IApplication, IScheduler> Schedulers = new();


        /// <summary>
        /// Delivers notifications on the application's UI thread.
        /// </summary>
        public static IObservable<T> ObserveOnUI<T>(this IObservable<T> observable, IApplication application)
        {
            var scheduler = Schedulers.GetOrAdd(
                application, a => new ApplicationUIScheduler(a));

            return observable.ObserveOn(scheduler);
        }

        /// <summary>
        /// Runs only subscription and disposal on the UI thread; notifications stay on the source's
        /// thread.
        /// </summary>
        public static IObservable<T> SubscribeOnUI<T>(this IObservable<T> observable, IApplication application)
        {
            var scheduler = Schedulers.GetOrAdd(
                application, a => new ApplicationUIScheduler(a));
            return observable.SubscribeOn(scheduler);
        }
    }
}
