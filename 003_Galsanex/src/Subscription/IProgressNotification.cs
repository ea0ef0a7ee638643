/*
 * Handle to a progress display; status updates are synchronous, and hiding is awaited.
 */
using System.Threading.Tasks;

namespace Galsanex.Subscription
{
    public interface IProgressNotification
    {
        void UpdateStatus(string status);
        Task Hide();
    }
}
