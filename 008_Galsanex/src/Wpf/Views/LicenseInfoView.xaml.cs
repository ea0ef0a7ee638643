/*
 * WPF user-control code-behind that adds no logic of its own: it loads its XAML layout and
 * implements IView.
 */
namespace Galsanex.Wpf.Views
{
	#region Using Directives

	using System.Windows.Controls;

	using Mvvm.Core;

	#endregion

	/// <summary>
	///     Interaction logic for LicenseInfoView.xaml
	/// </summary>
	public partial class LicenseInfoView : UserControl, IView
	{
		#region Constructors

		public LicenseInfoView()
		{
			// Builds the element tree from the compiled XAML; must run before any named element is
			// used.
			InitializeComponent();
		}

		#endregion
	}
}
