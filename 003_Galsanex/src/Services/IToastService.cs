/*
 * Shows one ToastNotification and returns a Task to await.
 */
using System.Threading.Tasks;
using Mvvm.Core.Notification;

namespace Galsanex.Services;

public interface IToastService
{
    Task Show(ToastNotification toastNotification);
}
