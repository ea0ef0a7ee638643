/*
 * Wraps stored records as view models that remember the query that found them, and keeps a
 * recurrence pattern in a record's custom metadata. The Record and MutableRecord overloads all use
 * the same "recur_pattern" key.
 */
using System.Text.Json.Serialization;
using Ical.Net.DataTypes;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model; using Query = Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues.Renderers;

namespace DorneBex.DataSync.Model;

public static class RecordExtensions {
	public static IEnumerable<RecordViewModel> ToSearchResults(this IEnumerable<Record> results, global::Galsanex.Model.IProjectStorage storage, Query.RecordQuery query) {
		// The Select is lazy, so each enumeration of the result builds fresh view models.
		return results.Select(t => t.ToViewModel(storage, query));
	}

	public static AppIcon GetIcon(this Record record) {
		return record.Icon;
	}

	public static RecordViewModel ToViewModel(this Record record, global::Galsanex.Model.IProjectStorage storage, Query.RecordQuery query = null) {
		return new RecordViewModel(record, storage) {SearchQuery = query};
	}

	public static async Task<IEnumerable<RecordViewModel>> Search(this global::Galsanex.Model.IProjectStorage storage, Query.RecordQuery query) {
		// Awaits the storage search, then hands the findings to ToSearchResults.
		var findings = await storage.SearchRecords(query);
		return findings.ToSearchResults(storage, query);
	}

	public static Record AddRecurrancePattern(this Record record, RecurrencePattern pattern) {
		// Stores the pattern's string form; a null pattern passes null as the value.
		return record.WithCustomMetaData("recur_pattern", pattern?.ToString());
	}

	public static RecurrencePattern GetRecurrancePattern(this MutableRecord record) {
		return record.ToImmutableObject().GetCustomMetaData<RecurrencePattern>("recur_pattern");
	}

	public static void AddRecurrancePattern(this MutableRecord record, RecurrencePattern pattern) {
		// The update is built on an immutable copy, since the mutable record is not changed
		// directly here.
		var result = record.ToImmutableObject().WithCustomMetaData("recur_pattern", pattern);
		// Only CustomMetaData is copied back, so the record's other metadata keeps its values;
		// null metadata starts from a new RecordMetaData.
		record.MetaData = (record.MetaData ?? new RecordMetaData()) with {CustomMetaData = result.MetaData?.CustomMetaData};
	}

	public static RecurrencePattern GetRecurrancePattern(this Record record) {
		return record.GetCustomMetaData<RecurrencePattern>("recur_pattern");
	}
}
