/*
 * Show always throws NotSupportedException, so this implementation cannot display toast
 * notifications.
 */
using System;
using System.Threading.Tasks;
using Mvvm.Core.Notification;

namespace Galsanex.Services
{
    public class ToastService : IToastService
    {
        public Task Show(ToastNotification toastNotification)
        {
            throw new NotSupportedException();
        }
    }
}
