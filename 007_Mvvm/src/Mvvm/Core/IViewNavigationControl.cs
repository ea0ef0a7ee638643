using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Mvvm.Core
{
	/// <summary>
	/// Lifecycle hooks a view receives. isReshow tells a fresh show from a reshow. OnDisappearing
	/// gets CancelEventArgs for requesting cancellation.
	/// </summary>
	public interface IViewNavigationControl
	{
        ViewModelBase ViewModel { get; set; }
		Task OnAppeared(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow);
		Task OnAppearing(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow);
		Task OnDisappeared(IViewNavigation viewHost);
        Task OnDisappearing(IViewNavigation viewNavigation, ViewModelBase viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs);

    }
}
