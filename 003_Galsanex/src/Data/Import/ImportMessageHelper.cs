/*
 * Tracks the source and record currently being imported, so callers can report messages without
 * passing an identifier each time. SetSource and SetRecord push a descriptor to the front of a
 * list and return a disposable that removes it again. Nested using scopes therefore restore the
 * outer descriptor on exit. Each AddError or AddWarning builds an identifier from the front of
 * both lists and forwards it to the shared ImportMessageCollection.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;

namespace Galsanex.Data.Import
{
	internal sealed class ImportMessageHelper
	{
		private readonly ImportMessageCollection _messageCollection;

		public ImportMessageHelper(ImportMessageCollection messageCollection)
		{
			_messageCollection = messageCollection;
		}

		private readonly List<ImportableRecordDescriptor> _records = new List<ImportableRecordDescriptor>();
		private readonly List<ImportableSourceDescriptor> _sources = new List<ImportableSourceDescriptor>();

		public void AddError(string message, System.Exception? error = null)
		{
			_messageCollection.AddError(GetCurrentIdentifier(), message, error);
		}

		public void AddError(System.Exception error)
		{
			_messageCollection.AddError(GetCurrentIdentifier(), error.Message, error);
		}

		public void AddWarning(string message)
		{
			_messageCollection.AddWarning(GetCurrentIdentifier(), message);
		}

		public System.IDisposable SetRecord(ImportableRecordDescriptor recordDescriptor)
		{
			_records.Insert(0, recordDescriptor);

			// List.Remove drops the first equal entry, which is the most recently pushed equal
			// descriptor.
			return Disposable.Create(() => _records.Remove(recordDescriptor));
		}

		public System.IDisposable SetSource(ImportableSourceDescriptor sourceDescriptor)
		{
			_sources.Insert(0, sourceDescriptor);
			return Disposable.Create(() => _sources.Remove(sourceDescriptor));
		}

		private ImportMessageIdentifier GetCurrentIdentifier()
		{
			var source = _sources.FirstOrDefault();
			var record = _records.FirstOrDefault();

			return new ImportMessageIdentifier(source, record);
		}
	}
}
