/*
 * Code-behind for a user control marked with AutoView for NotificationSamplesViewModel and
 * implementing IView of it; beyond loading its XAML it holds no logic.
 */
namespace Galsanex.Wpf.Views
{
	#region Namespaces

	using System.Windows.Controls;

	using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
	using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
	using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
	using DorneBex.Wpf;

	#endregion


	#region NotificationSamplesView class

	[AutoView(typeof(Galsanex.ViewModel.NotificationSamplesViewModel))]
	public partial class NotificationSamplesView : UserControl, IView<Galsanex.ViewModel.NotificationSamplesViewModel>
	{
		public NotificationSamplesView()
		{
			InitializeComponent();
		}
	}

	#endregion
}
