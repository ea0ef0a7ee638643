/*
 * Edits an array of long values with one NumberTraitDataEditor per value. On Windows, when no
 * custom keys exist, it adds a negate key to the number pad. That key is disabled when the numeric
 * metadata's minimum is zero or more. A new entry whose value is 0 starts blank.
 */
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.Mutable;
using DynamicData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using System.Text.Json;
using DorneBex.DataSync.Model; using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class NumberArrayEditor : TraitDataArrayEditor<MutableNumberTraitData, NumberTraitData, long>
{
	public NumberArrayEditor(IRecordValueEditor host, MutableNumberTraitData traitData) 
		: base(host, traitData)
	{
		InitializeNegateKey();
	}
	
	private void InitializeNegateKey()
	{
		// Returning early off Windows or when custom keys are present leaves any existing keys in
		// place.
		if (App.Platform != Mvvm.Core.ApplicationPlatform.Windows
			|| CustomKeys?.Length > 0)
		{
			return;
		}

		LoadCustomKeys([NumberTraitDataEditor.NegateKey]);

		NumericTraitMetaData? numeric = GetNumericMetaData();
		// With MinValue 0, Custom1 is disabled. Missing metadata or a null MinValue makes the
		// comparison false, so the key stays enabled.
		if (numeric?.MinValue >= 0)
		{
			DisabledKeys.Add(NumPadKey.Custom1);
		}
	}
	
	/// <summary>
	/// This is the Length of the first number editor, or 0 when there is none.
	/// </summary>
	public int MaxLength => ValuesSource.Items.OfType<NumberTraitDataEditor>().FirstOrDefault()?.Length ?? 0;

	#region ArrayEditor overrides

	public override bool HasDefaultEmptyEditor => true;

	protected override TraitDataArrayItemEditor<MutableNumberTraitData, NumberTraitData, long> 
		CreateEditor(long value, bool isNew)
	{
		// A new item with value 0 gets null so it shows blank. Existing zeros, and new items with
		// nonzero values, keep their values.
		return new NumberTraitDataEditor(this, isNew && value == default ? null : value);
	}

	#endregion

}
