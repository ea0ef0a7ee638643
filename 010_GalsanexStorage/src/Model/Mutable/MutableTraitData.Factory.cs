/*
 * Turns a trait data object into its mutable wrapper by switching on its runtime type. Each listed
 * type maps to its own mutable class, and the result is cast back to the interface for T. Any
 * other type is logged as a warning and an error through the storage's logger, if present. It is
 * then wrapped as generic trait data, reusing the object when it is already generic.
 */
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Model.Mutable;

public static class MutableTraitData
{
	public static IMutableTraitData<T> Create<T>(T original)
		where T : TraitDataBase =>
		original switch
		{
			GeoSpatialTraitData data => (IMutableTraitData<T>)new MutableGeospatialTraitData(data),
			BoolTraitData data => (IMutableTraitData<T>)new MutableBoolTraitData(data),
			DateTimeTraitData data => (IMutableTraitData<T>)new MutableDateTimeTraitData(data),
			DecimalTraitData data => (IMutableTraitData<T>)new MutableDecimalTraitData(data),
			BlobTraitData data => (IMutableTraitData<T>)new MutableBlobTraitData(data),
			AttachmentTraitData data => (IMutableTraitData<T>)new MutableAttachmentTraitData(data),
			LinkTraitData data => (IMutableTraitData<T>)new MutableLinkTraitData(data),
			NumberTraitData data => (IMutableTraitData<T>)new MutableNumberTraitData(data),
			StringTraitData data => (IMutableTraitData<T>)new MutableStringTraitData(data),
			_ => FallbackCreate(original)
		};

	private static IMutableTraitData<T> FallbackCreate<T>(T original)
		where T : TraitDataBase
	{
		original.Storage?.Logger.Warn($"Failed to create mutable trait data based on:\n{original}");
		original.Storage?.Logger.Error($"Fallback to Generic trait data for {original.GetType().Name}");
		// Inputs that are not already generic are rebuilt as a new generic object from their
		// entity, trait and storage.
		var fallback = original as GenericTraitData
			?? new GenericTraitData(original.Entity, original.Trait, original.Storage);
		return (IMutableTraitData<T>)new MutableGenericTraitData(fallback);
	}

	/// <summary>
	/// Extension form of Create, so callers can write data.ToEditableObject().
	/// </summary>
	public static IMutableTraitData<T> ToEditableObject<T>(this T traitData)
		where T : TraitDataBase => Create(traitData);
}
