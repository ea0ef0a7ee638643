/*
 * A screen view model that also exposes a read-only title string.
 */
using AsyncAwaitBestPractices.MVVM;
using GalaSoft.MvvmLight;
using Mvvm.Core.Notification;

namespace Mvvm.Core
{
    public interface ITitledScreenViewModel : IScreenViewModel
    {
        string Title { get; }
    }
}
