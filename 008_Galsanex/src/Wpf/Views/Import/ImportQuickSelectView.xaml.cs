using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Infrastructure;
using DorneBex.Mvvm.ViewModel;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Import
{
	public partial class ImportQuickSelectView : UserControl
	{

		/// <summary>
		/// Builds the XAML content. The view relies entirely on the inherited DataContext.
		/// </summary>
		public ImportQuickSelectView()
		{
			this.InitializeComponent();
		}
	}
}
