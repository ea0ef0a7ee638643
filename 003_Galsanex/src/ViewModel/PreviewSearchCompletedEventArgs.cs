using Microsoft.Extensions.Logging;
using DorneBex.DataSync.Data;
using DorneBex.DataSync.Data.Query;
using DorneBex.DataSync.Messaging;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.ViewModel;
using DorneBex.Megadesk;
using DorneBex.Megadesk.Util;
using DorneBex.Mvvm.Navigation;
using DorneBex.Mvvm.ViewModel;
using Nito.AsyncEx;
using Serilog;
using System.Threading;
using Galsanex.Model;
using Galsanex.Shared;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Search-completion notice for a preview search, which also carries the token source for that
    /// search.
    /// </summary>
    public class PreviewSearchCompletedEventArgs : SearchCompleteEventArgs
    {
        public PreviewSearchCompletedEventArgs(
            IReadOnlyList<RecordViewModel> searchResults, bool searchLimitHit,
            CancellationTokenSource token)
            : base(searchResults, searchLimitHit)
        {
            CancellationToken = token;
        }

        /// <summary>
        /// Holds the CancellationTokenSource passed in, not a CancellationToken, despite the name.
        /// </summary>
        public CancellationTokenSource CancellationToken { get; }
    }
}
