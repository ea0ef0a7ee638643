namespace Mvvm.Core
{
	/// <summary>
	/// DataContext holds the object the view binds to.
	/// </summary>
	public interface IView
	{
		object DataContext { get; set; }

		/// <summary>
		/// The view model the view is bound to.
		/// </summary>
		DorneBex.Mvvm.ViewModel.IViewModel ViewModel => DataContext as DorneBex.Mvvm.ViewModel.IViewModel;

		void BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel) => DataContext = viewModel;
	}
}
