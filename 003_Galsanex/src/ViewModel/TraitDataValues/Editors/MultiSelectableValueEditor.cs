/*
 * Represents one checkbox entry of a multi-select array editor. Toggling IsChecked adds this
 * editor to the parent's stored values or removes it from them, then notifies the parent's
 * HasSelectedValues. CheckCommand flips the state for UI binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class MultiSelectableValueEditor : StringTraitDataEditor, ISelectableListItemEditor
{
	
	public MultiSelectableValueEditor(MultiSelectArrayEditor parent, string? value) 
		: base(parent, value)
	{
	}

	/// <summary>
	/// The constructor accepts only a MultiSelectArrayEditor parent, and this cast relies on that.
	/// </summary>
	public MultiSelectArrayEditor ParentArray => (MultiSelectArrayEditor)base.ParentArray!;
	
	private bool _isChecked;
	public bool IsChecked
	{
		get => _isChecked;
		set
		{
			// The follow-up work runs only on a real change, so setting the same state twice
			// neither re-adds nor re-removes the value.
			if (SetProperty(ref _isChecked, value))
			{
				if (value && ParentArray.IndexOf(this) == -1)
				{
					ParentArray.Include(this);
				}

				if (!value && ParentArray.IndexOf(this) != -1)
				{
					ParentArray.TryRemove(this);
				}
				ParentArray.RaisePropertyChanged(nameof(MultiSelectArrayEditor.HasSelectedValues));
			}
		}
	}

	private RelayCommand? _checkCommand;
	/// <summary>
	/// The command is created on first access and reused afterwards.
	/// </summary>
	public RelayCommand CheckCommand => _checkCommand ??= new RelayCommand(ToggleChecked);
	private void ToggleChecked()
	{
		IsChecked = !IsChecked;
	}

	#region ISelectableListItemEditor

	public bool IsColored => false;
	
	public string? Color { get; } = null;

	public ISelectableListTraitData? SelectableParent => ParentArray;

	public string? DisplayText => DisplayValue;
	
	#endregion

	#region EditableEditor

	/// <summary>
	/// An unchecked entry counts as empty even when it has text. For example, the value "A" with
	/// IsChecked false returns true.
	/// </summary>
	public override bool IsNullOrEmpty(string? value) => base.IsNullOrEmpty(value) || !IsChecked;

	#endregion

	#region ITraitDataRenderer

	ILogger ITraitDataRenderer.Logger => Logger;

	#endregion
}
