using System;
using System.Collections.Generic;
using System.Linq;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>
/// The import errors and warnings reported for one record type.
/// </summary>
public sealed class ImportIssuesViewModel : ViewModelBase
{
	/// <summary>
	/// Any argument may be null. Errors and warnings become empty lists, and the display name falls
	/// back from record to source.
	/// </summary>
	public ImportIssuesViewModel(IImportableSource source, ImportableRecordDescriptor record, IEnumerable<ImportErrorMessage> errors, IEnumerable<ImportWarningMessage> warnings)
	{
		Record = record;
		DisplayName = record?.Name ?? source?.Descriptor.Name;
		// Copied into lists so the enumerables are read once and later changes to them are not
		// seen.
		ImportErrors = (errors?.Select(e => e.Message) ?? Array.Empty<string>()).ToList();
		ImportWarnings = (warnings?.Select(w => w.Message) ?? Array.Empty<string>()).ToList();
	}

	/// <summary>
	/// Display name of the record type, or of the source when there is no record type.
	/// </summary>
	public string DisplayName { get; }

	public IReadOnlyList<string> ImportErrors { get; }

	public IReadOnlyList<string> ImportWarnings { get; }

	public ImportableRecordDescriptor Record { get; }
}
