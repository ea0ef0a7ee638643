using System.Windows.Controls;
using Mvvm.Core;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for FormTypeSelectorView.xaml
	/// </summary>
	public partial class FormTypeSelectorView : UserControl, IView
	{
		/// <summary>
		/// Only loads the XAML layout; no code-behind logic here.
		/// </summary>
		public FormTypeSelectorView()
		{
			InitializeComponent();
		}
	}
}
