/*
 * Edits a string array trait as a fixed list of checkboxes built from the trait's selectable
 * values, where the stored array holds only the checked entries. The constructor reuses an
 * existing item editor whose value matches a selectable value and marks it checked, and creates
 * unchecked editors for the other values. After that, each editor's IsChecked setter calls Include
 * or TryRemove to keep the stored items in step. Number-pad keys move between fields or clear
 * every check instead of typing text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class MultiSelectArrayEditor : StringTraitDataArrayEditor, ISelectableListTraitData
{
	private string? _searchText;
	
	public MultiSelectArrayEditor(IRecordValueEditor host, MutableStringTraitData stringTraitData) 
		: base(host, stringTraitData)
	{
		// SelectableValues is null when the trait has no metadata or no selectable values, and
		// HasSelectedValues then reports false.
		SelectableValues = host.Trait.MetaData?.SelectableValues?.Select(v =>
		{
			MultiSelectableValueEditor? found = ValuesSource.Items.OfType<MultiSelectableValueEditor>()
				.FirstOrDefault(e => e.Value == v);
			MultiSelectableValueEditor editor = found ?? new MultiSelectableValueEditor(this, v);
			if (found is not null)
			{
				// Checking a value that is already stored keeps it, because Include's Contains
				// test stops it from being added a second time.
				found.IsChecked = true;
			}
			editor.SkipLoad();
			return editor;
		}).ToArray();
	}

	/// <summary>
	/// Entries come only from the fixed list of values, so no blank trailing editor is offered.
	/// </summary>
	public override bool HasDefaultEmptyEditor => false;

	public IReadOnlyList<MultiSelectableValueEditor>? SelectableValues { get; }
	
	/// <summary>
	/// This is true only when at least one selectable value is checked. It is false when
	/// SelectableValues is null.
	/// </summary>
	public bool HasSelectedValues => SelectableValues?.Any(i => i.IsChecked == true) == true;

	#region Overrides of TraitDataArrayEditor<MutableStringTraitData,StringTraitData,string>

	protected override TraitDataArrayItemEditor<MutableStringTraitData, StringTraitData, string> 
		CreateEditor(string value, bool isNew)
	{
		return new MultiSelectableValueEditor(this, value);
	}
	
	public bool SupportsSearch => false;
	
	#endregion
	
	#region INumPadHandler

	public override async Task<bool> HandleNumPadKey(NumPadKey key)
	{
		switch (key)
		{
			case NumPadKey.Enter:
			case NumPadKey.Prev:
			case NumPadKey.Next:
				return await base.HandleNumPadKey(key);
			// Skip moves to the next field without changing any checks, and the key is reported as
			// not handled.
			case NumPadKey.Skip:
				await GoNext();
				return false;
			// Each uncheck goes through the IsChecked setter, which removes that value from the
			// stored array and refreshes HasSelectedValues.
			case NumPadKey.Delete:
				foreach (MultiSelectableValueEditor item in SelectableValues!)
				{
					item.IsChecked = false;
				}
				return false;
			// Backspace and any unlisted key do nothing and return false.
			case NumPadKey.BackSpace:
			default:
				return false;
		}
	}

	#endregion

	#region ISelectableListArrayEditor

	public IEnumerable<ISelectableListItemEditor> SelectableItems => SelectableValues!;
	
	public bool IsMultiSelect => true;
	
	public string? SearchText
	{
		get => _searchText;
		set => SetProperty(ref _searchText, value);
	}

	public bool IsSearching => false;
	
	public bool CanAddNewItem => false;

	public RelayCommand? AddNewItemCommand => null;
	
	public bool IsColored => false;

	public Galsanex.Storage.Model.MetaData.SelectListItem? AddCandidate => null;

	#endregion
	
	#region ISelectableListItemEditor

	/// <summary>
	/// This is called from an item's IsChecked setter. The Contains guard keeps ValuesSource free
	/// of duplicates.
	/// </summary>
	internal void Include(MultiSelectableValueEditor value)
	{
		if (!ValuesSource.Items.Contains(value))
		{
			ValuesSource.Add(value);
		}
	}
	
	#endregion

	/// <summary>
	/// Item editors use this to announce HasSelectedValues on the array, because OnPropertyChanged
	/// is protected.
	/// </summary>
	public void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);

	#region ITraitDataRenderer

	ILogger ITraitDataRenderer.Logger => Logger;
	
	#endregion
}
