/*
 * Stores import errors and warnings grouped by the source and record they concern, and answers
 * queries for them by source or record. Callers add messages through AddError or AddWarning. Each
 * stored error is then pushed to subscribers of the Error event, while warnings are only stored.
 * The query methods keep the groups whose source and record ids or names match case-insensitively,
 * then flatten their lists. The queries are lazy LINQ, so they also include messages added after a
 * query is built but before it is enumerated.
 */
using LorroMex; using GARRINIX.Android;

namespace Galsanex.Data.Import
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public record ImportErrorMessage(ImportMessageIdentifier Identifier, string Message, Exception? Exception);
	public record ImportWarningMessage(ImportMessageIdentifier Identifier, string Message);
	public class ImportMessageCollection
	{
		/// <summary>
		/// Keys compare by the identifier record's value equality, so every message for the same
		/// source and record pair lands in one list.
		/// </summary>
		private readonly Dictionary<ImportMessageIdentifier, List<ImportErrorMessage>> _errors = new Dictionary<ImportMessageIdentifier, List<ImportErrorMessage>>();
		private readonly Dictionary<ImportMessageIdentifier, List<ImportWarningMessage>> _warnings = new Dictionary<ImportMessageIdentifier, List<ImportWarningMessage>>();

		public event EventHandler<ImportErrorMessage>? Error;

		public IEnumerable<ImportErrorMessage> Errors => FlattenErrors(_errors);

		public bool HasErrors => _errors.Any(x => x.Value.Count > 0);

		public bool HasWarnings => _warnings.Any(x => x.Value.Count > 0);

		public IEnumerable<ImportWarningMessage> Warnings => FlattenWarnings(_warnings);

		private static IEnumerable<ImportErrorMessage> FlattenErrors(IEnumerable<KeyValuePair<ImportMessageIdentifier, List<ImportErrorMessage>>> errors)
		{
			return errors.SelectMany(w => w.Value);
		}

		private static IEnumerable<ImportWarningMessage> FlattenWarnings(IEnumerable<KeyValuePair<ImportMessageIdentifier, List<ImportWarningMessage>>> warnings)
		{
			return warnings.SelectMany(w => w.Value);
		}

		/// <summary>
		/// A null record never matches; otherwise either the record id or its name may equal the
		/// given text, ignoring case.
		/// </summary>
		private static bool MatchesRecord(ImportMessageIdentifier identifier, string record)
		{
			return (identifier.Record?.Id.EqualsIgnoreCase(record) == true
					|| identifier.Record?.Name.EqualsIgnoreCase(record) == true);
		}

		private static bool MatchesSource(ImportMessageIdentifier identifier, string source)
		{
			string? sourceId;
			string? sourceName;

			// Mapped sources are matched by SourceId and SourceName instead of their own Id and
			// Name; a null source matches nothing.
			if (identifier.Source is MappedImportableSourceDescriptor m)
			{
				sourceId = m.SourceId;
				sourceName = m.SourceName;
			}
			else
			{
				sourceId = identifier.Source?.Id;
				sourceName = identifier.Source?.Name;
			}

			return sourceId?.EqualsIgnoreCase(source) == true ||
				   sourceName?.EqualsIgnoreCase(source) == true;
		}

		public void AddError(ImportMessageIdentifier identifier, string error, Exception? exception)
		{
			// An empty error text falls back to the exception's message, so AddError(id, "", ex)
			// stores ex.Message.
			if (string.IsNullOrEmpty(error))
			{
				error = exception?.Message;
			}

			// With neither text nor exception there is nothing to report, so nothing is stored or
			// raised.
			if (string.IsNullOrEmpty(error) && exception is null)
			{
				return;
			}

			var values = _errors.GetOrCreateValue(identifier, () => new List<ImportErrorMessage>());

			ImportErrorMessage message = new ImportErrorMessage(identifier, error, exception);

			values.Add(message);
			// The event fires only after the message is stored, so handlers that query the
			// collection already see it.
			RaiseError(message);
		}

		public void AddError(ImportMessageIdentifier identifier, string error)
		{
			AddError(identifier, error, null);
		}

		public void AddError(ImportMessageIdentifier identifier, Exception exception)
		{
			AddError(identifier, exception.Message, exception);
		}

		public void AddWarning(ImportMessageIdentifier identifier, string warning)
		{
			// Empty warnings are dropped, and warnings never raise an event.
			if (string.IsNullOrEmpty(warning))
			{
				return;
			}

			List<ImportWarningMessage> values = _warnings.GetOrCreateValue(identifier, () => new List<ImportWarningMessage>());
			values.Add(new ImportWarningMessage(identifier, warning));
		}

		/// <summary>
		/// Both source and record must match, so an identifier without a record is never returned
		/// here.
		/// </summary>
		public IEnumerable<ImportErrorMessage> GetErrorsForRecord(string source, string record)
		{
			return FlattenErrors(_errors.Where(w => MatchesSource(w.Key, source) && MatchesRecord(w.Key, record)));
		}

		public IEnumerable<ImportErrorMessage> GetErrorsForSource(string source)
		{
			return FlattenErrors(_errors.Where(w => MatchesSource(w.Key, source)));
		}

		public IEnumerable<ImportWarningMessage> GetWarningsForRecord(string source, string record)
		{
			return FlattenWarnings(_warnings.Where(w => MatchesSource(w.Key, source) && MatchesRecord(w.Key, record)));
		}

		public IEnumerable<ImportWarningMessage> GetWarningsForSource(string source)
		{
			return FlattenWarnings(_warnings.Where(w => MatchesSource(w.Key, source)));
		}

		// Raise the event in a thread-safe manner using the ?. operator.
		protected virtual void RaiseError(ImportErrorMessage e)
		{
			Error?.Invoke(this, e);
		}
	}
}
