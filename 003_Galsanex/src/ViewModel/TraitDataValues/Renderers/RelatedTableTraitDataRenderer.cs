/*
 * Shows a link trait as a count of related records of one record type. The related type id comes
 * from the record-type trait first, then the trait itself. OnLoad looks up that type and takes its
 * color for the icon. It then runs a count-only search on this record, turns the count into text
 * and raises a change notice so bindings pick up the new text. Until that happens, the display
 * value and icon fall back to the base values.
 */
using Galsanex.Storage.Model.Query;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class RelatedTableTraitDataRenderer : TraitDataRenderer<LinkTraitData>
{
	private string? _relatedTableRecordTypeId;
	private string? _displayValue;

	public RelatedTableTraitDataRenderer(
		RecordData<LinkTraitData> recordData,
		IProjectStorage storage,
		ILogger logger) : base(
		recordData, storage, logger
	)
	{
	}

	/// <summary>
	/// The id is cached on first read, but a null result is cached as null, so both sources are
	/// read again next time.
	/// </summary>
	public string? RelatedTableRecordTypeId => _relatedTableRecordTypeId ??=
		RecordTypeTrait.RelatedRecordTypeId ?? Trait.RelatedRecordTypeId;

	public RecordType? RelatedTableType { get; private set; }

	public override string DisplayValue => _displayValue ?? base.DisplayValue;

	public override AppIcon TraitIcon => RelatedTableType?.GetIcon() ?? base.TraitIcon;

	public override object GetRawValue() => DisplayValue;

	protected override async Task OnLoad()
	{
		// Storage is queried only while no type has been found, so a repeat OnLoad reuses the
		// earlier result.
		RelatedTableType ??=
			await Storage.LookupAsync<RecordType>(RelatedTableRecordTypeId);

		TraitIconColor = RelatedTableType?.Color ?? TraitIconColor;

		// The search's return value is ignored; the count is read back from this object after the
		// await.
		QueryMetaData queryMetaData = new QueryMetaData { CountOnly = true };

		await Storage.SearchRecords(new RecordQuery
		{
			RecordId = Record.Id,
			RecordTypeFilters = RelatedTableType == null ? null : new[] { RelatedTableType.Id },
			QueryMetaData = queryMetaData
		});

		// For example, 0 gives empty text, 1 gives "1 record" and 5 gives "5 records".
		_displayValue = queryMetaData.Count switch
		{
			0 => string.Empty,
			1 => $"{queryMetaData.Count} record",
			_ => $"{queryMetaData.Count} records"
		};

		OnPropertyChanged(nameof(DisplayValue));
	}
}
