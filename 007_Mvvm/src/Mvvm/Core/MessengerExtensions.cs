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
    }
}
