using System;
using System.Threading.Tasks;

namespace DorneBex.Core
{
    /// <summary>
    /// Waits for asynchronous work from synchronous code. The work runs on the thread pool, so
    /// waiting on the UI thread cannot deadlock on the UI's synchronization context.
    /// </summary>
    public static class SyncOverAsync
    {
        public static T RunSync<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

        public static void RunSync(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();
    }
}
