using System;
using System.Threading.Tasks;

namespace DorneBex.Mvvm
{
    /// <summary>
    /// Runs work away from the UI thread, on the thread pool.
    /// </summary>
    public static class ApplicationExtensions
    {
        public static Task RunOffMainThread(this IApplication app, Func<Task> work) => Task.Run(work);

        public static Task<T> RunOffMainThread<T>(this IApplication app, Func<Task<T>> work) => Task.Run(work);

        public static Task RunOffMainThread(this IApplication app, Action work) => Task.Run(work);
    }
}
