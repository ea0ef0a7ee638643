using System.Windows.Controls;
using Mvvm.Core;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Interaction logic for FormTypeSelectorControl.xaml
	/// </summary>
	public partial class FormTypeSelectorControl : UserControl, IView
	{
		/// <summary>
		/// Only loads the XAML layout; no code-behind logic here.
		/// </summary>
		public FormTypeSelectorControl()
		{
			InitializeComponent();
		}
	}
}
