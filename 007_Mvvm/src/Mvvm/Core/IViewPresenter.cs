/*
 * Places native views as main or dialog content from screen requests and hides them again. It also
 * holds settable notification content and lists view assembly names.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mvvm.Core
{
    public interface IViewPresenter
    {
        object Content { get; }
        object DialogContent { get; }
        object NotificationContent { get; set; }
        IList<string> ViewAssemblies { get; }

        Task ShowView(object nativeView, ScreenRequest request);
        Task ShowDialog(object nativeView, ScreenRequest request);
        Task HideView(ScreenRequest request);
        Task HideDialog(ScreenRequest request);
    }
}
