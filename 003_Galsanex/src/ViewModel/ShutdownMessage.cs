using CommunityToolkit.Mvvm.Messaging;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Broadcasts a shutdown request to all platform hosts.
    /// Platform code should set <see cref="Handled"/> to true after performing shutdown.
    /// </summary>
    public class ShutdownMessage
    {
        /// <summary>
        /// Set to true by the platform host receiver that performs the shutdown.
        /// </summary>
        public bool Handled { get; set; }

        /// <summary>
        /// Sends the shutdown request and returns true if a platform host handled it.
        /// </summary>
        public static bool Send()
        {
            // WeakReferenceMessenger delivers synchronously, so Handled already reflects every
            // receiver when Send returns. With no receiver it stays false.
            var message = new ShutdownMessage();
            WeakReferenceMessenger.Default.Send(message);
            return message.Handled;
        }
    }
}
