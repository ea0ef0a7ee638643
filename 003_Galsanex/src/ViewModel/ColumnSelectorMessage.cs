/*
 * Opens the column selector as a modal screen for a search view model, or builds the request from
 * a route URI through Create. Query parameters are URL-decoded, handled at once, and also kept
 * until the screen appears. At that point the view model receives them and the stored copy is
 * cleared. The appearing and disappearing hooks forward to the view model around the base calls.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class ColumnSelectorMessage : ScreenChangeMessage<ColumnSelectorViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "ColumnSelector";
        /// <summary>
        /// Holds the decoded query from ApplyQueryAttributes until the next OnAppearing, which
        /// passes it on and then sets it to null, so a later reshow does not apply it again.
        /// </summary>
        private NameValueCollection _query;

        public ColumnSelectorMessage(SearchViewModel host, ColumnSelectorViewModel viewModel) : base(viewModel, ViewContext.None)
        {
            Host = host;
            Type = ScreenRequestType.Modal;
        }
        public SearchViewModel Host { get; }

        /// <summary>
        /// Only Create reaches this constructor, and on this path Host is never set, so it stays
        /// null.
        /// </summary>
        private ColumnSelectorMessage(System.Uri uri) : base(uri) { }

        public static ColumnSelectorMessage Create(System.Uri uri)
        {
            return new ColumnSelectorMessage(uri);
        }

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var nameValueCollection = new NameValueCollection();
            foreach (var parameter in parameters)
            {
                // Each value is URL-decoded, so "a%20b" is stored as "a b".
                nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }

            _query = nameValueCollection;
            // This call can run before a view model exists, so the stored copy lets OnAppearing
            // deliver the values later.
            HandleQueryParameters(nameValueCollection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is notified before the base here, the reverse of OnAppearing.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // A cancel set by the view model skips the base OnDisappearing and leaves the flag
                // set for the caller.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);

            // The null-conditional lets this run safely when no view model exists yet.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
