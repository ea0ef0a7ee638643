/*
 * Code-behind for an import view with no code of its own beyond building its XAML content in the
 * constructor via InitializeComponent.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Import
{
	public partial class ImportQuickSelectView : UserControl
	{

		public ImportQuickSelectView()
		{
			this.InitializeComponent();
		}
	}
}
