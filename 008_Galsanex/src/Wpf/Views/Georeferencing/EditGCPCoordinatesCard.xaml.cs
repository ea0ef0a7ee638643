using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Georeferencing
{
	public partial class CoordinateEntryCard : UserControl
	{
		/// <summary>
		/// Loads the XAML for the coordinate entry card. There is no code-behind logic.
		/// </summary>
		public CoordinateEntryCard()
		{
			this.InitializeComponent();
		}
	}
}
