using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.Ioc
{
    public class DefaultCommandManager: ICommandManager
    {
        public void InvalidateRequerySuggested()
        {
            // Callers and subclasses both go through the virtual raiser, so an override sees every
            // invalidation.
            RaiseInvalidateRequery();
        }

        public event EventHandler? InvalidateRequery;

        /// <summary>
        /// Raises the InvalidateRequery event to notify subscribers that they should invalidate their requerying constraints.
        /// </summary>
        protected virtual void RaiseInvalidateRequery()
        {
            // Raised synchronously on the calling thread; handlers that touch UI must be invoked
            // from the UI thread.
            InvalidateRequery?.Invoke(this, EventArgs.Empty);
        }
    }
}
