/*
 * Code-behind that only loads its XAML, marked AutoView for RecordTypeSelectorViewModel.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;

using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(RecordTypeSelectorViewModel))]
public partial class RecordTypeSelectorControl
{
	public RecordTypeSelectorControl()
	{
		InitializeComponent();
	}
}
