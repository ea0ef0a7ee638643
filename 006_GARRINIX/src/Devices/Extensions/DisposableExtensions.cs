using System;
using System.Threading.Tasks;

namespace GARRINIX
{
    /// <summary>
    /// Disposes an object when it is disposable, ignoring null and any error the dispose throws.
    /// </summary>
    public static class DisposableExtensions
    {
        public static void TryDispose(this object value)
        {
            try
            {
                (value as IDisposable)?.Dispose();
            }
            catch (Exception)
            {
                // disposing is best effort
            }
        }

        public static async Task TryDisposeAsync(this object value)
        {
            try
            {
                if (value is IAsyncDisposable asyncDisposable)
                    await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                else
                    (value as IDisposable)?.Dispose();
            }
            catch (Exception)
            {
                // disposing is best effort
            }
        }
    }
}
