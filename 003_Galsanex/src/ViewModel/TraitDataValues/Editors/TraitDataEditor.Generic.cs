/*
 * Generic base for a field editor whose data is a mutable trait data of type T. Commit settles
 * deletion and skipping, lets the subclass's CommitToTraitData fill the data, stamps UpdatedAt,
 * then passes the data to CommitTraitDataToRecord, which puts it in the record and raises the
 * committed event. The number pad goes to the base handler first and then to the field's custom
 * keys. GetRecordData builds the matching RecordData<> by reflection.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public abstract class TraitDataEditor<T> : TraitDataEditor, ITraitDataEditor<T>, ITraitDataRenderer<T>
	where T : class, IMutableTraitData
{
	protected TraitDataEditor(IRecordValueEditor host, T traitData) : base(host, traitData, host.Logger)
	{
	}

	public T TraitData => (T)base.TraitData;

	bool ITraitDataEditor<T>.CommitSaveData()
	{
		return CommitToTraitData();
	}

	protected override RecordData GetRecordData()
	{
		// The type argument is the runtime type of the stored original; with no original, it is
		// the declared type of the Original property.
		Type recordDataType = typeof(RecordData<>).MakeGenericType(TraitData.Original is not null
			? TraitData.Original.GetType()
			: GetTraitDataType());

		return (RecordData)Activator.CreateInstance(recordDataType,
			Record.ToImmutableObject(),
			RecordTypeTrait,
			TraitData.ToImmutableObject(),
			Storage);
	}

	private Type GetTraitDataType()
	{
		return TraitData.GetType().GetProperty(nameof(IMutableTraitData.Original)).PropertyType;
	}

	public override async Task<bool> HandleNumPadKey(NumPadKey key)
	{
		bool handled = await base.HandleNumPadKey(key);
		if (handled)
		{
			return true;
		}

		if (CustomKeys is null)
		{
			return false;
		}

		CustomKey customKey = null;
		// Custom1 and Custom2 index the custom keys directly; Custom3 and higher are
		// bounds-checked from index 2.
		if (key == NumPadKey.Custom1)
		{
			customKey = CustomKeys.Length > 0 ? CustomKeys[0] : null;
		}
		else if (key == NumPadKey.Custom2)
		{
			customKey = CustomKeys.Length > 1 ? CustomKeys[1] : null;
		}
		else if (key >= NumPadKey.Custom3)
		{
			// Custom3 maps to index 2, and each higher key value maps one index further; an
			// out-of-range index finds no key.
			int index = key - NumPadKey.Custom3 + 2;
			if (index < CustomKeys.Length && index >= 0)
			{
				customKey = CustomKeys[index];
			}
		}

		if (customKey is null)
		{
			return false;
		}

		return HandleCustomKey(customKey);
	}

	protected internal virtual void UpdateTraitData(T traitData)
	{
		base.TraitData = traitData;
	}

	public override async Task Commit()
	{
		// A field that had stored text and now shows a blank value is marked for deletion.
		MarkForDelete(!MarkedForDelete
			&& TraitData.DisplayText is not null
			&& string.IsNullOrWhiteSpace(DisplayValue));

		// The shown value "Ø" marks the field as skipped, which forces a write further down even
		// when there is no data.
		TraitData.IsSkipped = DisplayValue == "Ø";
		bool saveData;
		// A hidden field never saves its shown value. With nothing stored, it returns at once;
		// otherwise the stored data is marked for deletion and written.
		if (Parent.IsConditionallyHidden)
		{
			if (string.IsNullOrEmpty(TraitData.DisplayText)
				&& TraitData.Values.Length == 0)
			{
				if (!string.IsNullOrEmpty(DisplayValue))
				{
					Logger.LogWarning($"{Trait.Name} is conditionally hidden. Current value '{DisplayValue}' will not be saved");
				}

				return;
			}

			Logger.LogWarning($"{Trait.Name} is conditionally hidden so value {DisplayValue} will not be saved and previously saved value {TraitData.DisplayText} will be removed");
			MarkForDelete();
			saveData = true;
		}
		else
		{
			TraitData.DisplayText = DisplayValue;
			saveData = CommitToTraitData();
		}

		if (MarkedForDelete)
		{
			// A deletion is written only for data already in the database; otherwise saveData
			// stays as it was.
			if (ExistsInDatabase)
			{
				Logger.LogInformation($"Deleting '{Trait.Name}' ({GetType().Name}) ID: {TraitData.Id} Value: '{DisplayValue}' Save: {saveData}");

				TraitData.Deleted = true;
				saveData = true;
			}
			else
			{
				Logger.LogDebug(saveData
					? $"{TraitName}:{DisplayValue} ({TraitData.Id}) did not already exist in the database so it does not need to be deleted"
					: $"{Trait.Name} was marked for delete but had no data to save anyway");
			}
		}

		if (!saveData && !TraitData.IsSkipped)
		{
			// No data to save, this isn't "Untouched"
			Logger.LogDebug($"No {Trait.Name} data to save");
			return;
		}

		TraitData.UpdatedAt = DateTimeOffset.Now;
		await CommitTraitDataToRecord(TraitData).ConfigureAwait(false);
	}

	protected virtual async Task<bool> CommitTraitDataToRecord(T traitData)
	{
		traitData.Trait = Parent.RecordTypeTrait.Trait;
		// Data without changes is not written to the record, and the method returns false.
		if (!traitData.GetHasChanges())
		{
			Logger.LogDebug($"No need to save {traitData.GetType().Name} {TraitName}, it has not changed");
			return false;
		}

		Logger.LogDebug($"Trait data {TraitName} ({DisplayValue}) has changes");

		// A new field is added and an existing one replaced; the committed event is raised only
		// after the record holds the data.
		if (!Record.Data.ContainsKey(RecordTypeTrait))
		{
			Record.Add(RecordTypeTrait, traitData);
		}
		else
		{
			Record[RecordTypeTrait] = traitData;
		}

		await RaiseCommittedToRecord();

		return true;
	}


	ILogger ITraitDataRenderer.Logger => Logger;
}
