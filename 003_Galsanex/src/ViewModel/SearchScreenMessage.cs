/*
 * Routes to the search screen and passes the navigation host's lifecycle calls on to
 * SearchScreenViewModel. Routed navigation creates it from a URI through Create, then supplies
 * query parameters through ApplyQueryAttributes. That method URL-decodes them, forwards them at
 * once and keeps them until the next appearing, so the view model receives them even if it is
 * attached later. Appearing, appeared, disappearing and disappeared calls each reach the view
 * model, which can cancel disappearing.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using Serilog;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Windows;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class SearchScreenMessage : ScreenChangeMessage<SearchScreenViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Used when code navigates directly; no query parameters are involved unless
        /// ApplyQueryAttributes is called later.
        /// </summary>
        public SearchScreenMessage() : base(ViewContext.None) { }

        #region IScreenRequest

        private SearchScreenMessage(Uri uri) : base(uri)
        { }

        public static SearchScreenMessage Create(Uri uri)
        {
            return new SearchScreenMessage(uri);
        }
        #endregion
        #region IRoutableScreenRequest
        
        /// <summary>
        /// Pending query held from ApplyQueryAttributes until the next OnAppearing; null means
        /// nothing is waiting.
        /// </summary>
        private NameValueCollection? _query = null;

        public string RouteName { get; } = "SearchScreen";

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();

            foreach (var parameter in parameters)
            {
                // A value such as "x%26y" is decoded to "x&y" before the view model sees it.
                query.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }

            _query = query;
            HandleQueryParameters(query);
        }

        /// <summary>
        /// Replays and clears the pending query after the base step and before the view model's
        /// appearing hook. Each applied query is therefore delivered from here at most once.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
                this.ViewModel.HandleQueryParameters(_query);
            _query = null;
            await this.ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <summary>
        /// The view model is told first and the base class second; OnDisappeared keeps the same
        /// order.
        /// </summary>
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await this.ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (this.ViewModel != null)
                await this.ViewModel.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <summary>
        /// If the view model sets Cancel, the base disappearing step is skipped.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (this.ViewModel != null)
            {
                await this.ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                    return;
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
                return;
        }

        /// <summary>
        /// The view model can be absent here when parameters arrive before it is attached; the copy
        /// kept in _query covers that case.
        /// </summary>
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            this.ViewModel?.HandleQueryParameters(nameValueCollection);
        }

        #endregion
    }
}
