using System.Threading.Tasks;

namespace Galsanex.Messaging
{
    /// <summary>
    /// A screen request as seen by code that only shows, hides or checks it.
    /// </summary>
    public interface IScreenChangeMessage
    {
        bool IsShowing { get; }
        Task Show();
        Task Hide();
    }
}
