using System.Collections.Generic;
using System.Threading.Tasks;
using Mvvm.Core.Notification;

namespace Galsanex.Messaging
{
    /// <summary>
    /// Gathers the messages of one operation and shows each error to the user as it comes.
    /// </summary>
    public class MessageCollection
    {
        private readonly List<string> _errors = new();
        private IApplication _app;

        /// <summary>The errors reported so far.</summary>
        public IReadOnlyList<string> Errors => _errors;

        /// <summary>Binds the collection to the application whose UI shows the messages.</summary>
        public Task Initialize(IApplication app)
        {
            _app = app;
            return Task.CompletedTask;
        }

        /// <summary>Keeps the error and shows it, under <paramref name="title"/> when one is given.</summary>
        public async Task ErrorMessage(string title, string message)
        {
            _errors.Add(message);
            await _app.InvokeOnUIAsync(() => UserNotification.ShowError(message, title)).ConfigureAwait(false);
        }
    }
}
