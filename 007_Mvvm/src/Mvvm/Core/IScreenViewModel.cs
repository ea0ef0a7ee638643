/*
 * Defines screen view models that raise property changes, hold their screen-change message and
 * handle back navigation. The generic form narrows Message and adds the appearing, appeared,
 * disappearing and disappeared hooks.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace Mvvm.Core
{
    public interface IScreenViewModel : INotifyPropertyChanged
    {
        ScreenChangeMessage Message { get; }
        Task OnNavigateBack(BackNavigationArgs args);
        bool CanNavigateBack();
    }

    public interface IScreenViewModel<T> : IScreenViewModel, INotifyPropertyChanged
        where T : ScreenChangeMessage
    {
        /// <summary>
        /// Hides the base Message with the narrower type, so callers using the base interface see
        /// the non-generic member.
        /// </summary>
        T Message { get; }
        Task OnAppeared(T message);
        Task OnDisappeared(T message);
        Task OnAppearing(T message);
        /// <summary>
        /// The CancelEventArgs carries a Cancel flag that the handler can set.
        /// </summary>
        Task OnDisappearing(T message, CancelEventArgs disappearingEventArgs);
    }
}
