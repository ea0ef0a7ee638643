using System.Threading.Tasks;
using DorneBex.Mvvm.Notification;

namespace Galsanex.Services;

/// <summary>
/// Shows a short transient notification.
/// </summary>
public interface IToastService
{
    Task Show(ToastNotification toastNotification);
}
