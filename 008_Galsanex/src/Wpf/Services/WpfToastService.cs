/*
 * Shows toast notifications by delegating to each notification's own Show method and returning its
 * task.
 */
using System.Threading.Tasks;

using Mvvm.Core.Notification;

using Galsanex.Services;

namespace Galsanex.Wpf.Services;

public sealed class WpfToastService : IToastService
{
    public Task Show(ToastNotification toastNotification)
    {
        return toastNotification.Show();
    }
}
