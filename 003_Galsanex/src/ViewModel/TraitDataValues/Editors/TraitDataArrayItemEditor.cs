/*
 * Edits one value of an array-valued trait. It works either as an element owned by a parent array
 * editor or, when it has no parent, as the editor for the whole trait data. With a parent, add,
 * remove, skip, go-next and commit are passed to the array, and this item only reports whether its
 * value is non-empty. Without a parent, it writes Value and DisplayValue into the trait data
 * itself. The add and remove commands are re-checked whenever the display text changes.
 */
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Galsanex.Properties;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public abstract class TraitDataArrayItemEditor<TMutable, TImmutable, TValue>
	: TraitDataEditor<TMutable>, ITraitDataArrayItemEditor, ITraitDataRenderer<TImmutable>
	where TMutable : MutableTraitData<TImmutable, TValue>
	where TImmutable : TraitData<TValue>
{
	private TValue _value;

	private AsyncRelayCommand _addItemCommand;

	private AsyncRelayCommand _removeItemCommand;

	public abstract bool IsNullOrEmpty(TValue value);

	/// <summary>
	/// Chains to the other constructor first, so InitializeValue runs twice: once with the trait
	/// data's value, then with the given value. ParentArray is still null during the first run.
	/// </summary>
	protected TraitDataArrayItemEditor(ITraitDataArrayEditor<TMutable, TImmutable, TValue> parent, TValue value)
		: this(parent.Parent, parent.TraitData)
	{
		ParentArray = parent;
		InitializeValue(value);
	}

	protected TraitDataArrayItemEditor(IRecordValueEditor parent, TMutable traitData)
		: base(parent, traitData)
	{
		InitializeValue(traitData.Value);
	}

	private void InitializeValue(TValue value)
	{
		_value = value;
		// Passes default as the old value so subclasses see the initial value through the same
		// hook as later changes.
		OnValueChanged(default, _value);
	}

	public ICommand AddItemCommand => _addItemCommand ??= new AsyncRelayCommand(new Func<Task>(AddNew), new Func<bool>(CanAddNew));

	public ICommand RemoveItemCommand => _removeItemCommand ??= new AsyncRelayCommand(new Func<Task>(Remove), new Func<bool>(CanRemove));

	/// <summary>
	/// With no parent array, Index is 0, so a standalone item counts as the first one in CanAddNew.
	/// </summary>
	public int Index => ParentArray?.IndexOf(this) ?? 0;

	TImmutable ITraitDataRenderer<TImmutable>.TraitData => TraitData.Original ?? TraitData.ToImmutableObject();

	/// <summary>
	/// Returns the single element when there is exactly one value; otherwise it returns the whole
	/// Values array, including an empty one.
	/// </summary>
	public override object GetRawValue()
	{
		if (TraitData.Values.Length != 1)
		{
			return TraitData.Values;
		}
		return TraitData.Values[0];
	}

	public TImmutable OriginalTraitData => TraitData.Original ?? TraitData.ToImmutableObject();

	public ITraitDataArrayEditor<TMutable, TImmutable, TValue> ParentArray { get; }

	public override bool HasValue => !IsNullOrEmpty(Value);

	public TValue Value
	{
		get => _value;
		set
		{
			// The old value is captured before SetProperty overwrites the field, and
			// OnValueChanged runs only when the value actually changed.
			TValue oldValue = _value;
			if (SetProperty(ref _value, value))
			{
				OnValueChanged(oldValue, value);
			}
		}
	}

	ITraitDataArrayEditor ITraitDataArrayItemEditor.ParentArray => ParentArray;

	protected override void OnPropertyChanged(PropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);

		// When this item gains focus, every other focused sibling in the same array is defocused.
		if (e.PropertyName == nameof(IsFocused) && IsFocused && ParentArray is not null)
		{
			foreach (var item in ParentArray.Values)
			{
				if (this != item && item.IsFocused)
				{
					Logger.LogDebug("Defocusing array item {0} because index {1} has focus", item.Index, Index);
					item.IsFocused = false;
				}
			}
		}
	}

	protected virtual void OnValueChanged(TValue oldValue, TValue newValue) { }

	protected internal bool CanRemove()
	{
		if (ParentArray is null)
		{
			return false;
		}

		bool hasItemsToRemove = ParentArray.Values.Count > 0;
		if (!hasItemsToRemove)
		{
			return false;
		}

		if (ParentArray.PreventRemove)
		{
			return false;
		}

		return true;
	}

	protected internal bool CanAddNew()
	{
		if (ParentArray is null)
		{
			return false;
		}

		if (ParentArray.PreventAdd)
		{
			return false;
		}

		// Adding is allowed when there is display text, or when the index is 0 or below. AddNew
		// still rejects empty text with a warning, so an empty first item enables the command but
		// only shows that warning.
		return !string.IsNullOrEmpty(DisplayValue)
			|| Index <= 0;
	}

	protected override void OnDisplayValueChanged(string previous, string value)
	{
		// Refreshes the commands first because CanAddNew depends on DisplayValue.
		InvalidateCommands();
		base.OnDisplayValueChanged(previous, value);
	}

	protected internal void InvalidateCommands()
	{
		AddItemCommand.InvalidateCanExecute();
		RemoveItemCommand.InvalidateCanExecute();
	}

	protected override async Task GoNext()
	{
		if (ParentArray is not null)
		{
			// The parent array gets the first chance to handle advancing; the base navigation runs
			// only if it declines.
			bool handledByParent = await ParentArray.OnGoNext(this);
			if (handledByParent)
			{
				Logger.LogDebug("Parent array handled the go next advancement");
				return;
			}
		}

		await base.GoNext().ConfigureAwait(false);
	}

	protected async Task Remove()
	{
		if (ParentArray is not null)
		{
			await ParentArray.TryRemove(this);
		}
	}

	protected async Task AddNew()
	{
		if (ParentArray is null)
		{
			return;
		}

		if (string.IsNullOrEmpty(DisplayValue))
		{
			await ToastNotification.ShowWarning(string.Format(StringResources.TraitDataArray_CannotAddEmptyFormat, Trait.Name));
			return;
		}

		await ParentArray.Add(this, default);
	}

	protected override async Task Skip()
	{
		// Skipping is refused once the array holds more than one value.
		if (ParentArray is not null && ParentArray.Values.Count > 1)
		{
			await ToastNotification.ShowWarning(StringResources.TraitDataArray_CannotSkipWithData);
			return;
		}

		await base.Skip().ConfigureAwait(false);
	}

	protected internal override bool CommitToTraitData()
	{
		// Without a parent, the item copies its values into the trait data. It returns false when
		// there is no value, no text and nothing stored originally, and otherwise reports the
		// trait data's change tracking.
		if (ParentArray is null)
		{
			TraitData.Value = Value;
			TraitData.DisplayText = DisplayValue;

			if (Value is null
				&& string.IsNullOrEmpty(DisplayValue)
				&& TraitData.Original is null)
			{
				// The object doesn't have any data and there's none to delete
				return false;
			}

			return TraitData.GetHasChanges();
		}

		// Inside an array, the item only reports whether it holds a non-empty value.
		return !IsNullOrEmpty(Value);
	}

	public override Task Commit()
	{
		if (ParentArray is not null)
		{
			// When this is a full array most of it's commit logic is skipped
			// The array will save the values all at once in this case, not piecemeal

			Logger.LogDebug($"Deffering {TraitName} save to parent");
			return Task.CompletedTask;
		}

		return base.Commit();
	}

	ILogger ITraitDataRenderer.Logger => Logger;
}
