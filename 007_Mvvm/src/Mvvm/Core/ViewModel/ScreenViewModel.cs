using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    /// A default implementation of an <see cref="IScreenViewModel{TMessage}" />
    /// </summary>
    /// <typeparam name="T">The type of message the screen pairs with</typeparam>
    public abstract class ScreenViewModel<T> : ViewModel, IScreenViewModel<T> where T : ScreenChangeMessage
    {
        private T _message;

        protected ScreenViewModel()
        {
        }

        protected ScreenViewModel(Microsoft.Extensions.Logging.ILogger logger) : base(logger)
        {
        }

        protected ScreenViewModel(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }

        /// <inheritdoc />
        public T Message
        {
            get => _message;
            protected set
            {
                var oldValue = _message;
                // OnMessageChanged runs only when Set reports a real change, so assigning the same
                // message again raises nothing.
                if (Set(ref _message, value)) { OnMessageChanged(oldValue, value); }
            }
        }

        /// <summary>
        /// Both OnAppearing and OnAppeared store the message, so a derived class that skips one of
        /// these still ends up with the message set.
        /// </summary>
        public virtual Task OnAppeared(T message)
        {
            Message = message;
            return Task.CompletedTask;
        }

        public virtual Task OnDisappeared(T message)
        {
            // Clearing the message on disappearance makes derived properties that read Message
            // fall back to their defaults.
            Message = null;
            return Task.CompletedTask;
        }

        public virtual Task OnAppearing(T message)
        {
            Message = message;
            return Task.CompletedTask;
        }

        public virtual Task OnDisappearing(T message, CancelEventArgs cancelEventArgs) { return Task.CompletedTask; }
        ScreenChangeMessage IScreenViewModel.Message => Message;

        public virtual Task OnNavigateBack(BackNavigationArgs args) { return Task.CompletedTask; }

        /// <summary>
        /// By default screens refuse back navigation; derived screens opt in.
        /// </summary>
        public virtual bool CanNavigateBack() { return false; }

        /// <summary>
        /// Called when the message has changed. Send nay necessary notification to other components (for instance <see
        /// cref="ViewModel.MessengerInstance" />) of the change to the screen.
        /// </summary>
        /// <param name="oldValue">The old value</param>
        /// <param name="newValue">The new value</param>
        protected virtual void OnMessageChanged(T oldValue, T newValue) {}

        /// <summary>
        /// Broadcasts through the messenger so listeners re-query CanNavigateBack.
        /// </summary>
        protected void InvalidateBackNavigation() { MessengerInstance.Send(BackNavigationArgs.Invalidate); }

        public virtual void HandleQueryParameters(NameValueCollection parameters) {}

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Clearing the message on dispose runs OnMessageChanged with a null new value, so
            // derived classes can release what they held for the old message.
            if (disposing) { Message = null; }
        }
    }
}
