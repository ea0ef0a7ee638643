/*
 * A cascading selection item that also exposes the record type it belongs to and the data storage
 * it uses.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.ViewModel.Filtering;

public interface IFormFieldFilter : ICascadingSelectionItem
{
    IDataStorage Storage { get; }

    RecordType RecordType { get; }
}
