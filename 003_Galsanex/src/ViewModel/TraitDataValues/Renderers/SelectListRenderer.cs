/*
 * Shows a string trait whose values are select-list ids. OnLoad resolves each stored value through
 * storage to a list item. When the lookup fails or throws, it builds a placeholder from the stored
 * display text, and it wraps every item in a SelectListItemRenderer. A value's display text is
 * matched against those renderers by id first, then by text. Failing both, it uses the stored
 * display text, then the raw value.
 */
using System.Diagnostics.CodeAnalysis;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class SelectListRenderer : TraitDataArrayRenderer<StringTraitData, string>, ISelectListRenderer
{
	private List<SelectListItemRenderer>? _selectedItems;

	public SelectListRenderer(
		RecordData<StringTraitData> recordData,
		IProjectStorage storage,
		ILogger logger) : base(recordData, storage, logger)
	{
	}

	public SelectListOptions? ListOptions => Trait.MetaData?.SelectListOptions;

	public IReadOnlyList<SelectListItemRenderer>? SelectedItems => _selectedItems;

	protected override async Task OnLoad()
	{
		// The list is reset on every load, so loading again does not duplicate items.
		_selectedItems = [];

		//populate selected items
		int i = 0;
		foreach (string item in Values)
		{
			SelectListItem? foundItem;
			// An exception is treated like a missing item, so one bad value does not stop the
			// others from loading.
			try
			{
				foundItem = await SelectListOptions.LookupListItem(Storage, item, Trait.Id);
			}
			catch (Exception ex)
			{
				Logger.LogWarning($"Failed to lookup select list value {Record.Name}: {TraitName}: {item}");
				Logger.LogError(ex, "Failed to lookup select list item");

				foundItem = null;
			}

			if (foundItem == null)
			{
				Logger.LogWarning("Failed to lookup select list ID " + item + " on " + TraitName);
				// The count here equals i, because one renderer is added per pass, so the fallback
				// text lines up with this value's position.
				foundItem = new SelectListItem(item, GetDisplayValueFromDisplayText(_selectedItems.Count));
			}

			SelectListItemRenderer renderer = new SelectListItemRenderer(this, foundItem, i);
			await renderer.LoadAsync();
			_selectedItems.Add(renderer);

			i++;
		}

		// The change is raised once, after the list is complete.
		OnPropertyChanged(nameof(SelectedItems));
	}

	public override string DisplayValue => GetDisplayValue();

	IEnumerable<ISelectListItemRenderer>? ISelectListRenderer.SelectedItems => _selectedItems;

	protected override string GetDisplayValue(string value, int index)
	{
		if (_selectedItems != null)
		{
			// The text match catches values stored as option text rather than as an id.
			SelectListItemRenderer? item = _selectedItems.FirstOrDefault(f => f.ListItem?.Id == value) ??
			                               _selectedItems.FirstOrDefault(f => f.DisplayText == value);
			if (item != null)
			{
				return item.DisplayText;
			}
		}

		// Before OnLoad runs, _selectedItems is null, so this fallback is used.
		return GetDisplayValueFromDisplayText(index) ?? value;
	}
}
