/*
 * Code-behind for a user control that loads its XAML; its key-down override hands every event
 * straight to the base handling.
 */
namespace Galsanex.Wpf.Views
{
	#region Namespaces

	using System.Windows.Controls;
	using System.Windows.Input;

	#endregion


	#region NumberTraitDataView class

	public partial class NumberTraitDataView : UserControl
	{
		#region Construction

		public NumberTraitDataView()
		{
			InitializeComponent();
		}

		#endregion


		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
		}
	}

	#endregion
}
