/*
 * Lets a view follow its lifecycle in a navigation host. Appearing and appeared get the host, the
 * view model and a reshow flag. Disappearing can be cancelled.
 */
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using GalaSoft.MvvmLight.Command;

namespace Mvvm.Core
{
	public interface IViewNavigationControl
	{
        IViewModel ViewModel { get; set; }
		Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow);
		Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow);
		Task OnDisappeared(IViewNavigation viewHost);
        Task OnDisappearing(IViewNavigation viewNavigation, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs);

    }
}
