using Galsanex.Storage.Model; using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;

namespace DorneBex.DataSync.Model;

public static partial class QuickCaptureExtensions {
	/// <summary>
	/// Synchronous restriction check used by callers that don't have async storage access
	/// (e.g. grouping filters). Treats non-autofillable root-context fields as blocking;
	/// callers that need group-origin awareness should use the async variant.
	/// </summary>
	public static bool IsQuickCapturable(this RecordType recordType, IReadOnlyCollection<RecordTypeTrait> traits) {
		return GetQuickCaptureBlockReason(recordType, traits) == QuickCaptureBlockReason.None;
	}

	/// <summary>
	/// Geometry traits are checked before the hidden and required filters, so a hidden non-point
	/// geometry still blocks capture. The first non-point geometry returns MultiPointGeometry at
	/// once, even when required fields would also block.
	/// </summary>
	public static QuickCaptureBlockReason GetQuickCaptureBlockReason(this RecordType recordType, IReadOnlyCollection<RecordTypeTrait> traits, ISet<RecordTypeTrait> contextFilledTraits = null) {
		// A null form or null trait list is reported as having no point geometry rather than
		// throwing.
		if (recordType == null || traits == null) return QuickCaptureBlockReason.NoPointGeometry;

		var hasPointGeometry = false;
		var hasBlockingRequired = false;

		foreach (var trait in traits) {
			if (trait?.Trait == null) continue;

			if (trait.Trait.DataType == DataType.GeoSpatial) {
				if (trait.Trait.ValueType == (int)GeoSpatialValueTypes.Point) {
					hasPointGeometry = true;
				}
				else {
					return QuickCaptureBlockReason.MultiPointGeometry;
				}
				continue;
			}

			if (trait.Hidden) continue;
			// A label trait counts as required even when Required is false, since it must have a
			// value to name the record.
			var isTraitRequired = trait.Required || trait.IsLabel;
			if (!isTraitRequired) continue;
			if (IsAutoFillable(trait)) continue;
			// Traits the caller already knows will be filled from context, such as a group origin,
			// stop counting as blocking.
			if (contextFilledTraits != null && contextFilledTraits.Contains(trait)) continue;

			hasBlockingRequired = true;
		}

		// Missing point geometry is reported ahead of required fields, so a form lacking both
		// gives NoPointGeometry.
		if (!hasPointGeometry) return QuickCaptureBlockReason.NoPointGeometry;
		if (hasBlockingRequired) return QuickCaptureBlockReason.RequiredFields;
		return QuickCaptureBlockReason.None;
	}

	/// <summary>
	/// Boolean restriction check used by the grouping form-eligibility filter.
	/// </summary>
	public static async Task<bool> IsQuickCapturableAsync(this RecordType recordType, ITemplateStorage storage, Record origin = null) {
		var reason = await GetQuickCaptureBlockReasonAsync(recordType, storage, origin).ConfigureAwait(false);
		return reason == QuickCaptureBlockReason.None;
	}

	/// <summary>
	/// With an origin, the link traits that point at the origin's record type count as filled from
	/// that context.
	/// </summary>
	public static async Task<QuickCaptureBlockReason> GetQuickCaptureBlockReasonAsync(this RecordType recordType, ITemplateStorage storage, Record origin = null) {
		if (recordType == null) return QuickCaptureBlockReason.NoPointGeometry;

		var traits = await storage.GetRecordTypeTraits(recordType).ConfigureAwait(false);
		var contextFilledTraits = origin == null
			? null
			: traits.Where(t => t?.Trait?.DataType == DataType.Link
				&& (t.RelatedRecordTypeId ?? t.Trait.RelatedRecordTypeId) == origin.RecordTypeId).ToHashSet();
		return GetQuickCaptureBlockReason(recordType, traits, contextFilledTraits);
	}

	/// <summary>
	/// A trait fills itself when its default value metadata gives a strategy; with none stored, a
	/// fixed value or auto-sequence counts as predefined (as the default value reader decides).
	/// </summary>
	private static bool IsAutoFillable(RecordTypeTrait trait) {
		var defaultValue = trait.Trait.MetaData?.DefaultValue;
		if (defaultValue == null) return false;
		var strategy = defaultValue.Strategy ??
			(defaultValue.DefaultValue is null && defaultValue.AutoSequence != true ? DefaultValueStrategy.None : DefaultValueStrategy.Predefined);
		return strategy != DefaultValueStrategy.None;
	}
}
