using System;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering;

/// <summary>
/// The "order layers" entry of the layer list. It is shown only while there are layers to order.
/// </summary>
public class SortLayerCascadingSelectionItem : CascadingSelectionItem
{
	public SortLayerCascadingSelectionItem(Func<CascadingSelectionItem, Task> clickAction, ICascadingSelectionHost host,
			string text, AppIcon icon, string color = "#5f5f5f")
		: base(clickAction, host, text, icon, color)
	{
		IsVisible = false;
	}

	private bool _canSortLayers;

	/// <summary>
	/// True when at least two layers are selected; the item is visible only then.
	/// </summary>
	public bool CanSortLayers
	{
		get => _canSortLayers;
		set
		{
			if (SetProperty(ref _canSortLayers, value))
				IsVisible = value;
		}
	}
}
