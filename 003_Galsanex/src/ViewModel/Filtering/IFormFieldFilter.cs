using DorneBex.DataSync;
using DorneBex.DataSync.Model;

namespace Galsanex.ViewModel.Filtering;

/// <summary>
/// Filter item bound to a record type and its data storage.
/// </summary>
public interface IFormFieldFilter : ICascadingSelectionItem
{
    IDataStorage Storage { get; }

    RecordType RecordType { get; }
}
