using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;

namespace Mvvm.Core
{
    public static class MessengerExtensions
    {
        /// <summary>
        /// Sends <paramref name="message"/> to every recipient registered for its type; they have all
        /// handled it when the returned task completes.
        /// </summary>
        public static Task Publish<TMessage>(this IMessenger messenger, TMessage message) where TMessage : class
        {
            messenger.Send(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers <paramref name="handler"/> for <typeparamref name="TMessage"/> unless the
        /// recipient is already registered for it (Register would throw then), so a view model that
        /// registers twice keeps one registration.
        /// </summary>
        public static void RegisterSafe<TMessage>(this IMessenger messenger, object recipient, MessageHandler<object, TMessage> handler)
            where TMessage : class
        {
            if (!messenger.IsRegistered<TMessage>(recipient))
            {
                messenger.Register(recipient, handler);
            }
        }
    }
}
