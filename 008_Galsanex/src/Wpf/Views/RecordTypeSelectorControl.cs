using DorneBex.Core;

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
