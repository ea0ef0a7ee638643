/*
 * Navigation message for the home screen route that passes view lifecycle events and query
 * parameters to the home screen view model. Query parameters that arrive before the view model
 * exists are URL-decoded and held in _query, then replayed and cleared in OnAppearing. The
 * lifecycle overrides are sealed and fix the call order. On appearing the base runs first. On
 * appeared and disappearing the view model runs first, and if it cancels disappearing the base
 * step is skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    [RouteHost, ScreenMessage]
    public class HomeScreenMessage : ScreenChangeMessage<HomeScreenViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "HomeScreen";

        public HomeScreenMessage()
            : base(ViewContext.Application)
        {
            NewInstance = false;
        }

        private HomeScreenMessage(Uri uri)
            : base(uri)
        {
        }

        public static HomeScreenMessage Create(Uri uri)
        {
            return new HomeScreenMessage(uri);
        }

        private NameValueCollection _query;
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();
            foreach (var parameter in parameters)
            {
                var value = WebUtility.UrlDecode(parameter.Value); // applys to static template urls (path encoded)
                query.Add(parameter.Key, value);
            }
            // The query is kept only when there is no view model yet. Otherwise the call below
            // delivers it directly, and keeping it would deliver it a second time on the next
            // appearing.
            _query = ViewModel == null ? query : null;
            HandleQueryParameters(query);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            if (_query != null)
            {
                // ViewModel is used here without a null check, so it must be set by the time
                // base.OnAppearing completes.
                ViewModel.HandleQueryParameters(_query);
            }
            // The query is cleared so a later reshow does not apply the same parameters again.
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // Disappearing can happen when no view model was ever created, so the forward is
            // guarded.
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
                // If the view model sets Cancel, the base disappearing step is skipped.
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
            // The base class handles the parameters first, then the view model gets them if it
            // already exists.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
