using System.Threading.Tasks;
using Mvvm.Core.Notification;

namespace DorneBex.Mvvm.Messaging
{
    /// <summary>
    /// A plain text message shown to the user.
    /// </summary>
    public class GenericMessage
    {
        public GenericMessage(string message) => Message = message;

        public string Message { get; }

        public Task Show() => new MessageNotification(Message).Show();
    }
}
