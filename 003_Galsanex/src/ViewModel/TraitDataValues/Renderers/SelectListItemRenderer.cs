/*
 * Wraps one select-list option with its position among the parent's values. The text and color
 * come from the option. Coloring depends on the parent's list options. Loading does nothing
 * because the option is supplied already.
 */
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class SelectListItemRenderer : TraitDataItemRenderer<StringTraitData, string>, ISelectListItemRenderer, ITraitDataRenderer<StringTraitData>,
	ITraitDataRenderer,
	ITraitDataValueProvider,
	ITraitDataDisplayValue,
	INotifyPropertyChanged,
	IDisposable
{
	/// <summary>
	/// Shares the parent's record data, storage and logger.
	/// </summary>
	public SelectListItemRenderer(SelectListRenderer parent, SelectListItem item, int index) : base(parent.RecordData, parent.Storage, parent.Logger, index)
	{
		ListItem = item;
		Parent = parent;
	}

	public SelectListRenderer Parent { get; }
	public SelectListItem ListItem { get; }

	protected override Task OnLoad() => Task.CompletedTask;

	public string Color => ListItem.Color;
	public string DisplayText => ListItem.Text;
	public bool IsColored => Parent.ListOptions?.SupportsColor ?? false;

	/// <summary>
	/// Reports checked unconditionally; SelectListRenderer builds one of these for each stored
	/// value.
	/// </summary>
	public bool IsChecked => true;
	/// <summary>
	/// Exposes the base Logger through the explicit interface member.
	/// </summary>
	ILogger? ITraitDataRenderer.Logger => Logger;
}
