/*
 * An owner of a search view implements this. It is told when a result is chosen, and it may block
 * a refresh of the master results, which the default always allows.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Model;
using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel
{
    public interface ISearchViewModelParent
    {
        Task<bool> OnSearchResultSelected(RecordViewModel result);

        Task<bool> OnShouldUpdateMasterSearchResults(IReadOnlyList<RecordViewModel> results, RecordQuery currentQuery, RecordQuery previousQuery)
        {
            return Task.FromResult(true);
        }
    }
}
