/*
 * A record type tree that also exposes template storage and deletes items asynchronously.
 */
using System.Threading.Tasks;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;

namespace Galsanex.ViewModel;

public interface IRecordTypeTreeEditor : IRecordTypeTree
{
    ITemplateStorage Storage { get; }

    Task Delete(RecordTypeTreeItemViewModel item);
}
