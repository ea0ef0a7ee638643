/*
 * Marks search results handed over after a search finishes. It adds nothing to the base arguments
 * beyond a distinct type that handlers can test for.
 */
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;
using Galsanex.Shared;

namespace Galsanex.ViewModel
{
    public class AfterSearchCompleteEventArgs : SearchCompleteEventArgs
    {
        public AfterSearchCompleteEventArgs(IReadOnlyList<RecordViewModel> searchResults, bool searchLimitHit)
            : base(searchResults, searchLimitHit) { }
    }
}
