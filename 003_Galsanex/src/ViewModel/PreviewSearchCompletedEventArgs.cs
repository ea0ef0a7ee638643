/*
 * Carries search results together with the CancellationTokenSource of the preview search that
 * produced them, so a receiver can tie the results to that search run.
 */
using Microsoft.Extensions.Logging;
using Galsanex.Storage.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Nito.AsyncEx;
using Serilog;
using System.Threading;
using Galsanex.Model;
using Galsanex.Shared;

namespace Galsanex.ViewModel
{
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
        /// This holds the source itself, not just a token, so a receiver can both read its token
        /// and cancel it.
        /// </summary>
        public CancellationTokenSource CancellationToken { get; }
    }
}
