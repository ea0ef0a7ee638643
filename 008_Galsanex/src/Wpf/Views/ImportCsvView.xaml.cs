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
	///     Interaction logic for ImportCsvView.xaml
	/// </summary>
	public partial class ImportCsvView : UserControl, IView
	{
		#region Constructors

		public ImportCsvView()
		{
			// Named XAML elements stay null until this runs.
			InitializeComponent();
		}

		#endregion
	}
}
